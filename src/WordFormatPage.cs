/*
 * Runs a three-step Word formatting workflow. First a format template is loaded: a DOCX, DOC or
 * PDF is parsed by AI, while JSON is imported directly. That fills `_specification` and may save a
 * profile file at `_editedProfilePath`. Next the paper is loaded, with `.doc` converted to
 * `.docx`. The paper can then either go through AI paragraph analysis and a styles-and-layout
 * export, or go straight to template-driven formatting. Both export paths call `BuildProfile`,
 * write plan and profile JSON into a fresh temp folder, validate the plan, check blockers and run
 * `FormatPlanExecutor` after the user confirms. The side tabs (rule grid, Markdown description,
 * overview, inline page and parts editor, mapping grid with heading tree) all read and write the
 * same template, paper and profile state.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Models.Formatting;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Formatting;
using AcademicPaperAssistant.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AcademicPaperAssistant;

/// <summary>
/// Word 论文排版页面（新交互）：先载入格式模板，再载入论文，然后 AI 分析并导出。
/// </summary>
public partial class WordFormatPage : UserControl
{
    /// <summary>
    /// Capabilities listed in the overview grid, in display order. `RefreshTemplateOverview` looks
    /// up each `Key` in `profile.Capabilities` and shows "unknown" when the key is absent. The keys
    /// are the same operation names that `PlanFormatBtn_Click` adds to a plan.
    /// </summary>
    private static readonly (string Key, string Label, string Description)[] OverviewCapabilities =
    {
        ("apply_styles", "样式应用", "按模板应用字体、段落和标题样式"),
        ("apply_page_layout", "页面布局", "纸张、页边距、页眉页脚距离"),
        ("two_column_layout", "双栏版式", "分栏与超宽表格/图片跨栏"),
        ("renumber_headings", "标题重新编号", "Heading 1–5 自动编号"),
        ("format_numeric_citations", "数字引用整理", "正文标注与参考文献同步重排"),
        ("build_toc", "目录生成", "插入或刷新 Word 目录域"),
        ("assemble_regions", "区域装配", "并入封面/前置件/后置件整页 DOCX"),
    };

    // ─── 取消控制 ─────────────────────────────
    private CancellationTokenSource? _cts;

    // ─── 核心数据 ─────────────────────────────
    private string? _templatePath;
    /// <summary>
    /// After `LoadDoc` succeeds this always points at a `.docx`, because `EnsureDocx` converts
    /// `.doc` files first.
    /// </summary>
    private string? _docPath;
    /// <summary>
    /// A non-null value means the template step is done. Analysis, both exports, the overview and
    /// the inline editor all check this field before doing anything.
    /// </summary>
    private PaperFormatSpecification? _specification;
    /// <summary>
    /// Set by `PopulateMappingGrid`. It holds the same analysis objects as `_analysisResult`, so
    /// rule changes made in the mapping dialogs also reach the analysis that `ExportBtn_Click`
    /// saves.
    /// </summary>
    private List<EnhancedParagraphAnalysis>? _cachedAnalyses;
    /// <summary>
    /// Null until an AI analysis succeeds, and reset to null by `LoadDoc`. `ExportBtn_Click` and
    /// `ValidateBtn_Click` both refuse to run without it.
    /// </summary>
    private List<ParagraphAnalysis>? _analysisResult;
    /// <summary>
    /// When true, `CheckEnableAnalyze` disables the analyze buttons. Loading a new template or
    /// paper resets it to false, so the paper can be analysed again.
    /// </summary>
    private bool _analysisCompleted;
    /// <summary>
    /// Re-entry guard for `AnalyzeBtn_Click`. It is set before the first await and cleared in that
    /// method's `finally` block.
    /// </summary>
    private bool _isAnalyzing;
    /// <summary>
    /// Rows bound to `InlinePartsGrid`. `SaveInlineParts` rebuilds the profile's cover, front parts
    /// and back parts from this collection.
    /// </summary>
    private readonly ObservableCollection<InlinePartRow> _inlineParts = new();
    /// <summary>
    /// In-memory profile edited by the inline page and parts tabs. Null means it must be reloaded
    /// from disk, which `EnsureInlineEditorLoaded` does.
    /// </summary>
    private FormatProfile? _inlineProfile;
    /// <summary>
    /// Raised while `LoadInlineLayout` fills the text boxes. It stops `SaveInlineLayout` from
    /// writing half-loaded values back into the profile.
    /// </summary>
    private bool _inlineSuppressSave;

    // ─── 全流程计数 ────────────────────────────
    private int _lastTotalTokens;
    /// <summary>
    /// Output file of the last successful export. `ValidateBtn_Click` checks this file.
    /// </summary>
    private string? _lastExportPath;
    /// <summary>
    /// Profile JSON on disk that takes priority in `BuildProfile`, `BuildMappingProfile` and
    /// `BuildPreviewProfile`. A fresh AI template parse resets it to null, and a JSON import
    /// replaces it.
    /// </summary>
    private string? _editedProfilePath;

    // ─── 缺失样式追踪 ──────────────────────────
    private int _missingStyleCount;

    // ─── Markdown 编辑器状态 ────────────────────
    private string _formatDescriptionMarkdown = string.Empty;
    /// <summary>
    /// While true, the live description text is in `MdEditBox` and has not yet been copied into
    /// `_formatDescriptionMarkdown`. `ExportJsonTemplate_Click` copies it before serialising.
    /// </summary>
    private bool _isEditingMarkdown;

    // ─── 手动映射编辑 ──────────────────────────
    public ObservableCollection<EditableRuleRow> RuleRows { get; } = new();
    /// <summary>
    /// Bound to `MappingGrid`. Each row is either one non-blank paragraph or one merged run of
    /// consecutive table-like paragraphs.
    /// </summary>
    public ObservableCollection<MappingRowItem> MappingRows { get; } = new();

    // ================================================================
    // 初始化
    // ================================================================

    public WordFormatPage()
    {
        InitializeComponent();
        // Named controls exist only after `InitializeComponent`, so the grids are bound to the
        // collections here rather than in field initialisers.
        RuleGrid.ItemsSource = RuleRows;
        MappingGrid.ItemsSource = MappingRows;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Leaving the page cancels any AI parse, analysis or export still using the shared token
        // source, then disposes it.
        _cts?.Cancel();
        _cts?.Dispose();
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e)
    {
        WindowManager.GoBack(this);
    }

    // ================================================================
    // 格式模板载入
    // ================================================================

    /// <summary>
    /// 点击卡片区域任意位置 → 选择文件
    /// </summary>
    private void TemplateDropClick(object sender, MouseButtonEventArgs e)
    {
        // The filter offers the same four extensions as `TemplateExtensions`, so clicking and
        // dropping accept the same file types.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "格式模板 (*.docx;*.doc;*.pdf;*.json)|*.docx;*.doc;*.pdf;*.json",
            Title = "选择格式规范模板文件"
        };
        if (dlg.ShowDialog() == true)
        {
            HandleTemplateFile(dlg.FileName);
        }
    }

    /// <summary>
    /// Extension lists for drag-and-drop filtering. They are matched with a case-insensitive
    /// `EndsWith`, so `.doc` does not match a `.docx` name and the reverse is also true.
    /// </summary>
    private static readonly string[] TemplateExtensions = { ".docx", ".doc", ".pdf", ".json" };
    private static readonly string[] DocExtensions = { ".docx", ".doc" };

    private void TemplateDrop_DragEnter(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor. Marking the event handled keeps the chosen effect
        // from being overridden by default drag handling.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        // Highlights the drop border while a drag hovers. `DragLeave` and `Drop` put back the
        // neutral colour.
        if (sender is Border b)
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")!);
    }

    private void TemplateDrop_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border b)
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6")!);
    }

    private void TemplateDrop_Drop(object sender, DragEventArgs e)
    {
        if (sender is Border b)
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6")!);

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Of several dropped files, only the first one with a template extension is used. If
            // none qualifies the drop does nothing.
            var first = files.FirstOrDefault(f => IsTemplateFile(f));
            if (first != null) HandleTemplateFile(first);
        }
    }

    private static bool IsTemplateFile(string path) =>
        TemplateExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

    private static bool IsDocFile(string path) =>
        DocExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

    private string EnsureDocx(string path)
    {
        // Anything that is not `.doc` (`.docx`, `.pdf`, `.json`) is returned unchanged. Conversion
        // errors are not caught here; they reach the caller, which shows them in a message box.
        if (Path.GetExtension(path).ToLowerInvariant() != ".doc")
            return path;
        StatusLabel.Text = "正在转换 .doc → .docx ...";
        return WordDocumentOperationService.ConvertDocToDocx(path);
    }

    private void SetStatus(string text)
    {
        StatusLabel.Text = text;
    }

    private void HandleTemplateFile(string path)
    {
        // JSON templates skip AI parsing completely and are loaded as a ready-made specification
        // or profile.
        if (Path.GetExtension(path).ToLowerInvariant() == ".json")
        {
            ImportJsonTemplateFromPath(path);
            return;
        }
        try
        {
            // `_templatePath` receives the converted `.docx` path. `ParseTemplateAsync` still gets
            // the original path, but only to show its file name.
            _templatePath = EnsureDocx(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "转换失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Fire-and-forget. `ParseTemplateAsync` catches and reports its own errors, so nothing is
        // awaited here.
        _ = ParseTemplateAsync(path);
    }

    // ─── 导入 JSON 模板 ────────────────────────
    private void ImportJsonTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON 模板 (*.json)|*.json",
            Title = "导入 JSON 格式模板"
        };
        if (dlg.ShowDialog() == true)
            ImportJsonTemplateFromPath(dlg.FileName);
    }

    private void ImportJsonTemplateFromPath(string jsonPath)
    {
        try
        {
            // Two JSON shapes are accepted. A file whose root `"schema"` equals
            // `"format-profile/v1"` (any case) is treated as a bare profile. Anything else is read
            // as a full template export that holds a specification, a description and optional
            // assets.
            var json = File.ReadAllText(jsonPath);
            var isProfileJson = false;
            // The `JsonDocument` is only used to peek at the root `schema` property. It is
            // disposed before the real deserialisation.
            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("schema", out var schema)
                    && string.Equals(schema.GetString(), "format-profile/v1", StringComparison.OrdinalIgnoreCase))
                {
                    isProfileJson = true;
                }
            }

            FormatTemplateExport? export;
            if (isProfileJson)
            {
                // A bare profile carries no legacy specification or description, so both are
                // derived from it. The description Markdown is generated from the derived
                // specification.
                var loadedProfile = FormatPlanService.LoadProfile(jsonPath);
                var loadedSpec = FormatProfileLegacyWriter.ToSpecification(loadedProfile);
                export = new FormatTemplateExport
                {
                    FormatDescription = SpecificationParseService.GenerateSpecMarkdown(loadedSpec),
                    Specification = loadedSpec,
                    Profile = loadedProfile
                };
            }
            else
            {
                export = SpecificationParseService.DeserializeTemplateFromJson(json);
            }
            var spec = export?.Specification;
            // A template export whose specification has no fonts can still succeed if it carries a
            // profile, because the specification is then rebuilt from that profile.
            if (spec?.Fonts == null && export?.Profile is { } profile)
                spec = FormatProfileLegacyWriter.ToSpecification(profile);
            // A specification without `Fonts` is treated as unusable. In that case no page state
            // has been changed yet.
            if (export == null || spec == null || spec.Fonts == null)
            {
                MessageBox.Show("JSON 文件格式错误或无效", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _specification = spec;
            _formatDescriptionMarkdown = export.FormatDescription;
            _analysisCompleted = false;
            // Starts as the JSON path itself and is replaced only if an embedded template DOCX is
            // written out successfully.
            var templateDocxPath = jsonPath;
            if (export.Assets != null)
            {
                // A new GUID-named folder under the temp directory for each import, so files from
                // repeated imports never overwrite each other.
                var assetDir = Path.Combine(Path.GetTempPath(), "WeldaNia", "imported-template-assets", Guid.NewGuid().ToString("N"));
                if (!string.IsNullOrWhiteSpace(export.Assets.TemplateDocxBase64))
                {
                    var extractedTemplate = ExtractEmbeddedDocx(
                        new FormatEmbeddedDocxAsset
                        {
                            FileName = export.Assets.TemplateFileName ?? "template.docx",
                            DocxBase64 = export.Assets.TemplateDocxBase64
                        },
                        assetDir);
                    if (!string.IsNullOrWhiteSpace(extractedTemplate))
                        templateDocxPath = extractedTemplate;
                }

                if (export.Profile != null)
                {
                    // Writes the embedded cover, front-part and back-part DOCX files into
                    // `assetDir` and points the profile's parts at those files.
                    ApplyTemplateAssets(export.Profile, export.Assets, assetDir);
                    // 若从 JSON 内嵌提取出了 DOCX 模板，以该文件作为 Profile 的模板来源。
                    if (templateDocxPath != jsonPath)
                    {
                        // Old source entries refer to paths on the exporting machine. They are
                        // replaced by a single source for the extracted file, with its hash.
                        export.Profile.Sources.Clear();
                        export.Profile.Sources.Add(new FormatProfileSource
                        {
                            Path = templateDocxPath,
                            Kind = "word-template",
                            Sha256 = FormatPlanService.ComputeFileSha256(templateDocxPath)
                        });
                    }
                }
            }

            // If no DOCX was embedded this stays the `.json` path. `BuildProfile` and
            // `BuildPreviewProfile` then take their JSON branches.
            _templatePath = templateDocxPath;
            if (export.Profile != null)
            {
                // The imported profile is saved to its own temp file and becomes
                // `_editedProfilePath`, so later profile builds start from it.
                var profileDir = Path.Combine(Path.GetTempPath(), "WeldaNia", "imported-profiles", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(profileDir);
                var profilePath = Path.Combine(profileDir, "profile.json");
                FormatPlanService.SaveProfile(export.Profile, profilePath);
                _editedProfilePath = profilePath;
            }
            else
            {
                _editedProfilePath = null;
            }
            // The inline editor still holds the previous template's profile. Clearing it forces a
            // reload the next time its tabs are opened.
            InvalidateInlineEditor();
            TemplateDropText.Text = "✅ " + Path.GetFileName(jsonPath);
            ShowTemplateStatus("从 JSON 导入格式模板", true);
            PopulateRuleGrid(spec);
            PopulateMarkdownTab(spec);
            Step1Badge.Style = (Style)FindResource("StepBadgeDone");
            ExportJsonBtn.IsEnabled = true;
            SetStatus("JSON 模板已导入");
            CheckEnableAnalyze();
        }
        catch (Exception ex)
        {
            MessageBox.Show("导入 JSON 失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportJsonTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (_specification == null) return;
        // Grid edits and any open Markdown edit are copied back first, so the exported JSON
        // matches what the user sees.
        SyncRuleGridToSpec();
        if (_isEditingMarkdown) _formatDescriptionMarkdown = MdEditBox.Text;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "JSON 文件 (*.json)|*.json",
            FileName = "format_template.json",
            Title = "导出模板 JSON（新版 Profile + 兼容规范）"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var workDir = Path.Combine(Path.GetTempPath(), "WeldaNia", "template-exports", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            // `BuildProfile` also writes `profile.json` into `workDir`. Only the returned profile
            // object is used here.
            var (profile, _, _) = BuildProfile(workDir);
            var assets = BuildTemplateAssets(profile, _templatePath);
            profile.Sources.Clear();
            var export = new FormatTemplateExport
            {
                FormatDescription = _formatDescriptionMarkdown,
                Specification = _specification,
                Profile = profile,
                Assets = assets
            };
            var json = SpecificationParseService.SerializeTemplateToJson(export);
            // Written as UTF-8 so the Chinese rule names and description survive a round trip
            // through `ImportJsonTemplateFromPath`.
            File.WriteAllText(dlg.FileName, json, Encoding.UTF8);
            MessageBox.Show(
                $"模板已导出至:\n{dlg.FileName}\n\n包含新版 Profile（样式/页面/区域/前后置件）、模板 DOCX、关键 XML 和首页/前后置件资产，可再次导入使用。",
                "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static FormatTemplateAssets? BuildTemplateAssets(FormatProfile profile, string? templatePath)
    {
        // Returns null when nothing could be embedded, so the export carries no empty assets
        // object.
        var assets = new FormatTemplateAssets();
        var hasAssets = false;

        // The template is embedded only when it is an existing `.docx`. PDF and JSON templates
        // contribute only their part files.
        if (!string.IsNullOrWhiteSpace(templatePath) &&
            File.Exists(templatePath) &&
            string.Equals(Path.GetExtension(templatePath), ".docx", StringComparison.OrdinalIgnoreCase))
        {
            // A read failure here leaves `hasAssets` false for the template. Parts may still be
            // embedded afterwards.
            try
            {
                assets.TemplateFileName = Path.GetFileName(templatePath);
                assets.TemplateDocxBase64 = Convert.ToBase64String(File.ReadAllBytes(templatePath));
                assets.XmlParts = ExtractXmlParts(templatePath);
                hasAssets = true;
            }
            catch (Exception)
            {
            }
        }

        if (profile.Cover != null)
        {
            assets.Cover = ToEmbeddedAsset(profile.Cover, "cover");
            hasAssets |= assets.Cover != null;
        }

        // Parts whose source file is missing or not a `.docx` come back null from
        // `ToEmbeddedAsset` and are filtered out.
        assets.FrontParts = (profile.FrontParts ?? new List<FormatPartProfile>())
            .Select(part => ToEmbeddedAsset(part, "front"))
            .Where(asset => asset != null)
            .Cast<FormatEmbeddedDocxAsset>()
            .ToList();
        assets.BackParts = (profile.BackParts ?? new List<FormatPartProfile>())
            .Select(part => ToEmbeddedAsset(part, "back"))
            .Where(asset => asset != null)
            .Cast<FormatEmbeddedDocxAsset>()
            .ToList();
        // The assets count as present if at least one front or back part was embedded, even when
        // the template itself was not.
        hasAssets |= assets.FrontParts.Count > 0 || assets.BackParts.Count > 0;

        return hasAssets ? assets : null;
    }

    private static Dictionary<string, string> ExtractXmlParts(string docxPath)
    {
        // Keys are ZIP entry names compared case-insensitively. A failure part-way through returns
        // whatever entries were collected before it.
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var archive = ZipFile.OpenRead(docxPath);
            foreach (var entry in archive.Entries)
            {
                // Only XML entries in the package parts chosen by `IsKeyXmlPart` are kept; media
                // and other binary entries are skipped.
                if (!entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                    !IsKeyXmlPart(entry.FullName))
                {
                    continue;
                }
                using var stream = entry.Open();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var content = reader.ReadToEnd();
                // The length check runs after the whole entry has been read. Entries over
                // 2,000,000 characters are left out of the export.
                if (content.Length > 2_000_000)
                    continue;
                parts[entry.FullName] = content;
            }
        }
        catch (Exception)
        {
        }
        return parts;
    }

    private static bool IsKeyXmlPart(string name)
    {
        // Keeps `[Content_Types].xml` at the package root plus every entry under `word/`,
        // `docProps/` and `customXml/`.
        return name.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("word/", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("docProps/", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase);
    }

    private static FormatEmbeddedDocxAsset? ToEmbeddedAsset(FormatPartProfile part, string role)
    {
        // Returns null for a part with no file, a missing file or a non-DOCX file, and also when
        // reading the file fails.
        if (string.IsNullOrWhiteSpace(part.SourcePath) || !File.Exists(part.SourcePath))
            return null;
        if (!string.Equals(Path.GetExtension(part.SourcePath), ".docx", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            // The part's own role wins. The `role` argument ("cover", "front" or "back") is used
            // only when the part has none.
            return new FormatEmbeddedDocxAsset
            {
                Id = part.Id,
                DisplayName = part.DisplayName,
                Role = string.IsNullOrWhiteSpace(part.Role) ? role : part.Role,
                FileName = Path.GetFileName(part.SourcePath),
                DocxBase64 = Convert.ToBase64String(File.ReadAllBytes(part.SourcePath))
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ExtractEmbeddedDocx(FormatEmbeddedDocxAsset asset, string directory)
    {
        // Returns the path of the written file, or null when there is no data or when decoding or
        // writing fails.
        if (string.IsNullOrWhiteSpace(asset.DocxBase64))
            return null;
        try
        {
            Directory.CreateDirectory(directory);
            // `Path.GetFileName` drops any directory component of the stored name, so the file is
            // always written directly inside `directory`.
            var fileName = string.IsNullOrWhiteSpace(asset.FileName)
                ? $"part-{Guid.NewGuid():N}.docx"
                : Path.GetFileName(asset.FileName);
            var path = Path.Combine(directory, fileName);
            File.WriteAllBytes(path, Convert.FromBase64String(asset.DocxBase64));
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static List<FormatPartProfile> MergeEmbeddedParts(
        List<FormatPartProfile>? existing,
        List<FormatEmbeddedDocxAsset>? assets,
        string role,
        string directory)
    {
        // Works on a copy of the list, so the caller's list is not changed unless the result is
        // assigned back.
        var result = existing != null ? new List<FormatPartProfile>(existing) : new List<FormatPartProfile>();
        if (assets == null)
            return result;
        foreach (var asset in assets)
        {
            // An asset that cannot be extracted is skipped, and any existing part with the same Id
            // keeps its old source path.
            var extracted = ExtractEmbeddedDocx(asset, directory);
            if (string.IsNullOrWhiteSpace(extracted))
                continue;
            // Assets are matched to existing parts by Id, case-insensitively; parts with a blank
            // Id never match. For example, an existing part `"ack"` and an asset `"ACK"` merge
            // into one part whose `SourcePath` becomes the extracted file.
            var part = result.FirstOrDefault(existingPart =>
                !string.IsNullOrWhiteSpace(existingPart.Id) &&
                string.Equals(existingPart.Id, asset.Id, StringComparison.OrdinalIgnoreCase));
            if (part == null)
            {
                // An unmatched asset becomes a new part. It gets a fresh GUID Id when the asset
                // has none, and the `role` passed in by the caller.
                part = new FormatPartProfile
                {
                    Id = string.IsNullOrWhiteSpace(asset.Id) ? Guid.NewGuid().ToString("N") : asset.Id,
                    DisplayName = asset.DisplayName,
                    Role = role
                };
                result.Add(part);
            }
            // The extracted file always replaces the source path. Display name and role are filled
            // in only where they are blank.
            part.SourcePath = extracted;
            if (string.IsNullOrWhiteSpace(part.DisplayName))
                part.DisplayName = asset.DisplayName;
            if (string.IsNullOrWhiteSpace(part.Role))
                part.Role = role;
        }
        return result;
    }

    private static void ApplyTemplateAssets(FormatProfile profile, FormatTemplateAssets? assets, string directory)
    {
        // With no assets, the profile's cover and part lists are left exactly as they were.
        if (profile == null || assets == null) return;
        if (assets.Cover != null)
        {
            var coverPath = ExtractEmbeddedDocx(assets.Cover, directory);
            if (!string.IsNullOrWhiteSpace(coverPath))
            {
                // A cover is created from the asset only when the profile has none. An existing
                // cover keeps its own Id and name unless they are blank.
                profile.Cover ??= new FormatPartProfile
                {
                    Id = assets.Cover.Id,
                    DisplayName = assets.Cover.DisplayName,
                    Role = "cover"
                };
                if (string.IsNullOrWhiteSpace(profile.Cover.Id))
                    profile.Cover.Id = assets.Cover.Id;
                if (string.IsNullOrWhiteSpace(profile.Cover.DisplayName))
                    profile.Cover.DisplayName = assets.Cover.DisplayName;
                // The role is forced to `"cover"` and the path updated whichever way the cover
                // object came to exist.
                profile.Cover.Role = "cover";
                profile.Cover.SourcePath = coverPath;
            }
        }

        // Front and back parts go through the same Id-matching merge, each with its own default
        // role.
        profile.FrontParts = MergeEmbeddedParts(profile.FrontParts, assets.FrontParts, "front", directory);
        profile.BackParts = MergeEmbeddedParts(profile.BackParts, assets.BackParts, "back", directory);
    }

    private async Task ParseTemplateAsync(string originalPath)
    {
        // Access control is checked before anything else. Without permission the method returns
        // silently, leaving the UI as it was.
        if (string.IsNullOrEmpty(_templatePath)) return;
        if (!AccessControlHelper.Check(FeatureKey.WordFormat)) return;

        // For an encrypted PDF the user is asked for a password. Without a correct one parsing
        // stops before any UI state changes.
        if (!PdfPasswordDialog.TryUnlock(_templatePath))
        {
            MessageBox.Show("PDF 已加密，未提供正确密码，无法解析。", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // One token source is shared by parsing, analysis and export, so starting a parse cancels
        // whichever of them is still running.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        TemplateParsingPanel.Visibility = Visibility.Visible;
        TemplateStatusPanel.Visibility = Visibility.Collapsed;
        TemplateDropText.Text = "📄 " + Path.GetFileName(originalPath);
        ExportJsonBtn.IsEnabled = false;
        SetStatus("AI 正在解析格式模板...");

        try
        {
            // `Progress<T>` captures the UI synchronisation context here, so progress messages
            // from the service update the label on the UI thread.
            var progress = new Progress<FormatProgress>(p =>
            {
                TemplateParseMsg.Text = p.Message;
            });

            var (spec, tokens) = await SpecificationParseService.ParseSpecDocumentAsync(_templatePath, progress, ct);
            _specification = spec;
            // A newly parsed template invalidates any edited profile and any finished analysis,
            // because both were based on the old specification.
            _editedProfilePath = null;
            InvalidateInlineEditor();
            _analysisCompleted = false;
            // Assigned rather than added: the token count starts over with each template.
            // `AnalyzeBtn_Click` later adds its own tokens to it.
            _lastTotalTokens = tokens;

            TemplateDropText.Text = "✅ " + Path.GetFileName(originalPath);
            ShowTemplateStatus("AI 解析完成", true);
            PopulateRuleGrid(spec);
            PopulateMarkdownTab(spec);

            Step1Badge.Style = (Style)FindResource("StepBadgeDone");
            ExportJsonBtn.IsEnabled = true;
            SetStatus("模板解析完成");

            CheckEnableAnalyze();
        }
        catch (OperationCanceledException)
        {
            // A cancellation caused by this page's token is reported as "cancelled". Any other
            // `OperationCanceledException` is reported as an AI request timeout.
            if (ct.IsCancellationRequested) SetStatus("已取消");
            else MessageBox.Show("AI 请求超时", "超时", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("模板解析失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            SetStatus("模板解析失败");
        }
        finally
        {
            // The parsing spinner is hidden whether parsing succeeded, failed or was cancelled.
            TemplateParsingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowTemplateStatus(string text, bool success)
    {
        // `success` picks one of two background and foreground colour pairs. The text is shown
        // unchanged.
        TemplateStatusPanel.Visibility = Visibility.Visible;
        TemplateStatusText.Text = text;
        TemplateStatusPanel.Background = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(success ? "#F0FFF4" : "#FEF2F2")!);
        TemplateStatusText.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(success ? "#166534" : "#991B1B")!);
    }

    // ================================================================
    // 论文文档载入
    // ================================================================

    private void DocDropClick(object sender, MouseButtonEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Word 文档 (*.docx;*.doc)|*.docx;*.doc",
            Title = "选择待格式化论文文档"
        };
        if (dlg.ShowDialog() == true)
        {
            LoadDoc(dlg.FileName);
        }
    }

    private void DocDrop_DragEnter(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        if (sender is Border b)
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")!);
    }

    private void DocDrop_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border b)
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6")!);
    }

    private void DocDrop_Drop(object sender, DragEventArgs e)
    {
        if (sender is Border b)
            b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C5C8D6")!);

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            var first = files.FirstOrDefault(IsDocFile);
            if (first != null) LoadDoc(first);
        }
    }

    private void LoadDoc(string path)
    {
        try
        {
            // Conversion happens first. If it fails, no paper state is changed and the previously
            // loaded paper stays active.
            var pathDocx = EnsureDocx(path);
            _docPath = pathDocx;
            // A new paper invalidates the previous analysis, and export stays disabled until it
            // has been analysed again.
            _analysisCompleted = false;
            _analysisResult = null;
            ExportBtn.IsEnabled = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "转换失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The label shows the original file name and adds a "converted" note when `EnsureDocx`
        // produced a different path.
        DocDropText.Text = "✅ " + Path.GetFileName(path) + (path != _docPath ? " (已转 .docx)" : "");
        DocStatusPanel.Visibility = Visibility.Visible;
        DocStatusText.Text = "文档已导入，等待分析";

        Step2Badge.Style = (Style)FindResource("StepBadgeDone");
        SetStatus("论文文档已导入");

        // Recomputes the buttons before the auto-analysis check, because that check reads
        // `QuickAnalyzeBtn.IsEnabled`.
        CheckEnableAnalyze();

        // 自动分析：模板与论文已就绪且开启自动分析时，直接开始 AI 分析
        if (AutoAnalyzeCheck.IsChecked == true && QuickAnalyzeBtn.IsEnabled)
        {
            // Deferred through the dispatcher so this handler finishes first. The enabled state is
            // checked again when the callback runs, since it may have changed in between.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (QuickAnalyzeBtn.IsEnabled)
                    QuickAnalyzeBtn_Click(QuickAnalyzeBtn, new RoutedEventArgs());
            }));
        }
    }

    private int EstimateFormatTokens()
    {
        // Estimate is 4000 plus 100 per paragraph that is a direct child of the body. For example,
        // 250 such paragraphs give 4000 + 25,000 = 29,000. Paragraphs nested in tables are not
        // counted, and any failure to open the file returns 4000.
        var baseTokens = 4000;
        if (!string.IsNullOrEmpty(_docPath))
        {
            try
            {
                using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(_docPath, false);
                var body = doc.MainDocumentPart?.Document?.Body;
                if (body != null)
                {
                    var paragraphCount = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Count();
                    baseTokens += paragraphCount * 100;
                }
            }
            catch { }
        }
        return baseTokens;
    }

    // ================================================================
    // 开始分析
    // ================================================================

    private void QuickAnalyzeBtn_Click(object sender, RoutedEventArgs e)
    {
        // `AnalyzeBtn_Click` returns silently when the template or paper is missing, so this entry
        // point shows a hint first.
        if (_specification == null || string.IsNullOrEmpty(_docPath))
        {
            MessageBox.Show("请先选择格式模板并导入论文文档。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AnalyzeBtn_Click(sender, e);
    }

    private void CheckEnableAnalyze()
    {
        var templateReady = _specification != null;
        var docReady = !string.IsNullOrEmpty(_docPath);

        // The analyze buttons need a template and a paper, no finished analysis and no run in
        // progress. Template-driven formatting needs only the first two, and cover extraction
        // needs a DOCX template.
        AnalyzeBtn.IsEnabled = templateReady && docReady && !_analysisCompleted && !_isAnalyzing;
        QuickAnalyzeBtn.IsEnabled = templateReady && docReady && !_analysisCompleted && !_isAnalyzing;
        MappingAnalyzeBtn.IsEnabled = templateReady && docReady && !_analysisCompleted && !_isAnalyzing;
        PlanFormatBtn.IsEnabled = templateReady && docReady;
        ExtractCoverBtn.IsEnabled = templateReady && IsDocxTemplate();

        // The hint follows the first unmet step: template, then paper, then analysis status.
        QuickAnalyzeHint.Text = !templateReady
            ? "请先选择格式模板"
            : !docReady
                ? "请先导入论文文档"
                : _analysisCompleted
                    ? "分析已完成，可在「论文样式映射」查看结果"
                    : "点击开始分析论文段落结构";

        Step1StateText.Text = templateReady ? "已就绪" : "未选择";
        Step1StateText.Foreground = StateBrush(templateReady);
        Step2StateText.Text = docReady ? "已导入" : "未导入";
        Step2StateText.Foreground = StateBrush(docReady);
        Step3StateText.Text = templateReady && docReady
            ? (_analysisCompleted ? "可导出" : "待生成")
            : "等待前两步";
        Step3StateText.Foreground = StateBrush(templateReady && docReady);
        NextStepText.Text = !templateReady
            ? "下一步：选择格式模板"
            : !docReady
                ? "下一步：导入论文文档"
                : "下一步：开始 AI 分析，或直接开始模板排版";

        // Step 2's badge is grey until a template exists, then plain until the paper arrives. Step
        // 3 stays grey until both are loaded.
        Step1Badge.Style = (Style)FindResource(templateReady ? "StepBadgeDone" : "StepBadge");
        if (docReady)
            Step2Badge.Style = (Style)FindResource("StepBadgeDone");
        else
            Step2Badge.Style = (Style)FindResource(templateReady ? "StepBadge" : "StepBadgeGray");
        if (templateReady && docReady)
            Step3Badge.Style = (Style)FindResource(_analysisCompleted ? "StepBadgeDone" : "StepBadge");
        else
            Step3Badge.Style = (Style)FindResource("StepBadgeGray");
    }

    private static SolidColorBrush StateBrush(bool ready)
    {
        // Green when ready, grey otherwise. It is used for the three step-state texts.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(ready ? "#059669" : "#9CA3AF")!);
    }

    private void MarkFlowCompleted()
    {
        // Marks step 3 done after either export path succeeds. The later `CheckEnableAnalyze` call
        // can overwrite these texts.
        Step3StateText.Text = "已完成";
        Step3StateText.Foreground = StateBrush(true);
        Step3Badge.Style = (Style)FindResource("StepBadgeDone");
        NextStepText.Text = "排版已完成；请在 Word 中更新目录和页码";
    }

    private async void AnalyzeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Guards are checked in order: inputs, re-entry, then access control. None of them changes
        // the UI when it fails.
        if (_specification == null || string.IsNullOrEmpty(_docPath)) return;
        if (_isAnalyzing) return;
        if (!AccessControlHelper.Check(FeatureKey.WordFormat)) return;

        // The AI receives the specification including the user's rule-grid edits, so they must be
        // written back first.
        SyncRuleGridToSpec();
        _isAnalyzing = true;

        // Outside custom API mode the login check is called; its result is not used here.
        if (!ApiSettings.Load().IsCustomMode)
            LoginHelper.IsUserLoggedIn();

        // Replaces the shared token source, which cancels any template parse or export still
        // running.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        AnalyzeBtn.IsEnabled = false;
        QuickAnalyzeBtn.IsEnabled = false;
        MappingAnalyzeBtn.IsEnabled = false;
        QuickAnalyzeBtn.Content = "⏳ 正在分析...";
        QuickAnalyzeProgressPanel.Visibility = Visibility.Visible;
        QuickAnalyzeProgress.Value = 0;
        QuickAnalyzeProgressMsg.Text = "准备分析...";
        MappingPlaceholder.Text = "正在分析论文段落，请稍候...";
        MappingPlaceholder.Visibility = Visibility.Visible;
        MappingPanel.Visibility = Visibility.Collapsed;
        ExportBtn.IsEnabled = false;
        ValidateBtn.IsEnabled = false;
        AnalyzeProgressPanel.Visibility = Visibility.Visible;
        CancelBtn.Visibility = Visibility.Visible;

        // Old mapping rows are cleared before the long call, so a failed run leaves an empty grid
        // rather than stale results.
        MappingRows.Clear();

        try
        {
            var progress = new Progress<FormatProgress>(p =>
            {
                AnalyzeProgressMsg.Text = p.Message;
                AnalyzeProgress.Value = p.Percent;
                QuickAnalyzeProgressMsg.Text = p.Message;
                QuickAnalyzeProgress.Value = p.Percent;
            });

            SetStatus("AI 区块分析匹配中...");

            var (analyses, tokens) = await PaperAnalysisService.AnalyzeParagraphsAsync(
                _docPath, _specification, progress, ct);

            // The cast keeps the same analysis objects. Later edits in the mapping grid therefore
            // also change what `ExportBtn_Click` saves.
            _analysisResult = analyses.Cast<ParagraphAnalysis>().ToList();
            // Added to the template-parse tokens already stored by `ParseTemplateAsync`.
            _lastTotalTokens += tokens;

            PopulateMappingGrid(analyses);

            Step3Badge.Style = (Style)FindResource("StepBadgeDone");
            Step3StateText.Text = "可导出";
            Step3StateText.Foreground = StateBrush(true);
            NextStepText.Text = "AI 分析完成；可在下方导出，或直接使用模板驱动排版";

            ExportBtn.IsEnabled = true;
            // Validation needs an exported file, so it stays disabled until `ExportBtn_Click`
            // succeeds.
            ValidateBtn.IsEnabled = false;
            _analysisCompleted = true;

            // Matched counts every analysis whose source is not `Unmatched`. The denominator
            // counts only paragraphs with non-blank text.
            var matchedCount = analyses.Count(a => a.Source != MappingSource.Unmatched);
            var totalNonEmpty = analyses.Count(a => !string.IsNullOrWhiteSpace(a.Text));
            SetStatus($"分析完成: 匹配 {matchedCount}/{totalNonEmpty} 个段落");
            // Switches the workspace to the mapping tab so the result is visible at once.
            WorkspaceTabs.SelectedIndex = 1;
        }
        catch (OperationCanceledException)
        {
            if (ct.IsCancellationRequested) SetStatus("已取消");
            else MessageBox.Show("AI 请求超时", "超时", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The `finally` block calls `CheckEnableAnalyze`, which recomputes this button from
            // the page state afterwards.
            AnalyzeBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            var detail = ex.Message;

            // An invalid regular expression, presumably coming from the specification's match
            // rules, gets its own message prefix so it stands apart from AI errors.
            if (ex is System.Text.RegularExpressions.RegexParseException regexEx)
            {
                detail = $"正则表达式无效: {regexEx.Message}";
            }

            MessageBox.Show("分析失败: " + AiErrorPresenter.Friendly(detail), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            SetStatus("分析失败");
            AnalyzeBtn.IsEnabled = true;
        }
        finally
        {
            // Clearing the flag before `CheckEnableAnalyze` is required; otherwise the analyze
            // buttons would stay disabled.
            _isAnalyzing = false;
            QuickAnalyzeBtn.Content = "🔍 开始 AI 分析";
            QuickAnalyzeProgressPanel.Visibility = Visibility.Collapsed;
            MappingPlaceholder.Text = "完成 AI 分析后，此处将显示每个段落的样式映射结果";
            AnalyzeProgressPanel.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Collapsed;
            CheckEnableAnalyze();
        }
    }

    // ================================================================
    // 导出 Word
    // ================================================================

    private async void ExportBtn_Click(object sender, RoutedEventArgs e)
    {
        // This path applies the AI mapping, so it requires a finished analysis as well as the
        // template and paper.
        if (_analysisResult == null || _specification == null || string.IsNullOrEmpty(_docPath)) return;

        SyncRuleGridToSpec();

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx",
            FileName = Path.GetFileNameWithoutExtension(_docPath) + "_格式化.docx",
            Title = "保存格式化文档"
        };
        if (dlg.ShowDialog() != true) return;

        var outPath = dlg.FileName;

        // After the user confirms, the existing file is deleted before any work starts. If
        // deletion fails the export stops.
        if (File.Exists(outPath))
        {
            var r = MessageBox.Show("目标文件已存在，是否覆盖？", "确认覆盖",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            try { File.Delete(outPath); }
            catch (Exception ex)
            {
                MessageBox.Show($"无法覆盖目标文件: {ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // The export takes over the shared token source, so `CancelBtn_Click` can stop it.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        ExportBtn.IsEnabled = false;
        AnalyzeBtn.IsEnabled = false;
        ExportProgressPanel.Visibility = Visibility.Visible;
        CancelBtn.Visibility = Visibility.Visible;
        SetStatus("正在格式化导出...");

        // Each export gets its own GUID-named work folder for the plan, profile, legacy template
        // and analysis files.
        var workDir = Path.Combine(Path.GetTempPath(), "WeldaNia", "format-plans", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(workDir);
            var planPath = Path.Combine(workDir, "plan.json");
            var profilePath = Path.Combine(workDir, "profile.json");
            var legacyStylesPath = Path.Combine(workDir, "legacy-template.json");
            var analysisPath = Path.Combine(workDir, "analysis.json");
            // The specification is written as a legacy template JSON, and the adapted profile uses
            // that file as its source.
            var legacyExport = new FormatTemplateExport { Specification = _specification };
            File.WriteAllText(legacyStylesPath, SpecificationParseService.SerializeTemplateToJson(legacyExport));
            var profile = LegacyPaperFormatProfileAdapter.FromSpecification(_specification, legacyStylesPath);
            FormatPlanService.SaveProfile(profile, profilePath);
            // Saving the analysis lets the executor apply the per-paragraph style mapping from the
            // AI run.
            FormatPlanService.SaveAnalysis(_analysisResult, analysisPath);
            // Only style application and page layout run in this path; the analysis file is
            // attached to the plan.
            var plan = FormatPlanService.Create(profile, _docPath, outPath, profilePath,
                new[] { "apply_styles", "apply_page_layout" }, analysisPath);
            // A plan that fails validation or has blockers returns early. The `finally` block
            // still restores the progress UI and buttons.
            var planValidation = FormatPlanService.ValidatePlan(plan, profile);
            if (!planValidation.IsValid)
            {
                MessageBox.Show("排版计划校验失败:\n" + string.Join("\n", planValidation.Errors),
                    "计划不可执行", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var blockers = FormatPlanExecutor.GetExecutionBlockers(plan, profile);
            if (blockers.Count > 0)
            {
                MessageBox.Show("当前计划包含尚未实现或不可用的能力:\n\n- " + string.Join("\n- ", blockers),
                    "计划不可执行", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The plan is written to disk only after it has passed both checks, because the
            // executor reads it from `planPath`.
            FormatPlanService.SavePlan(plan, planPath);

            var progress = new Progress<FormatProgress>(p =>
            {
                ExportProgressMsg.Text = p.Message;
                ExportProgress.Value = p.Percent;
            });

            // `ConfirmPlanAsync` lets the user decline before anything is written. `progress`
            // drives the export bar.
            await FormatPlanExecutor.ExecuteAsync(planPath, profilePath, _docPath, outPath, legacyStylesPath, ct, ConfirmPlanAsync, progress);

            _lastExportPath = outPath;

            ValidateBtn.IsEnabled = true;
            MarkFlowCompleted();
            SetStatus("导出成功");
            // Usage logging is fire-and-forget; its result is not awaited.
            _ = UsageLogService.RecordWordFormatExportAsync(Path.GetFileName(outPath));

            MessageBox.Show(
                $"格式化文档已导出！\n路径: {outPath}\n\n【注意】页码和页眉可能需要手动调整：\n" +
                $"1. 页眉：双击页眉区域 → 奇数页输入章标题，偶数页输入论文类型\n" +
                $"2. 页码：双击页脚 → 插入→页码→页面底端→居中\n" +
                $"3. 正文首页页码：光标放在正文首页 → 插入→页码→设置页码格式→起始页码=1\n" +
                $"4. 目录：右键点击目录 → 更新域→更新整个目录",
                "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);

            if (MessageBox.Show("是否立即打开？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo { FileName = outPath, UseShellExecute = true });
            }
        }
        catch (OperationCanceledException ex)
        {
            // The same user-versus-other cancellation split as in the other handlers. Here the
            // other case shows the exception's own message.
            if (ct.IsCancellationRequested) SetStatus("已取消");
            else MessageBox.Show(ex.Message, "已取消", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            SetStatus("导出失败");
        }
        finally
        {
            ExportProgressPanel.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Collapsed;
            // Both buttons are re-enabled whether the export succeeded, failed, was rejected or
            // was cancelled.
            ExportBtn.IsEnabled = true;
            AnalyzeBtn.IsEnabled = true;
        }
    }

    // ================================================================
    // 校验导出文档
    // ================================================================

    private async void ValidateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Validation compares the exported file against the specification and the analysis it was
        // built from, so all three must exist.
        if (string.IsNullOrEmpty(_lastExportPath) || _specification == null || _analysisResult == null)
        {
            MessageBox.Show("请先导出格式化文档", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!File.Exists(_lastExportPath))
        {
            MessageBox.Show("导出文件不存在，请重新导出", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ValidateBtn.IsEnabled = false;
        SetStatus("正在校验...");

        try
        {
            // The check runs on a thread-pool thread so the UI stays responsive.
            var violations = await Task.Run(() =>
                PaperFormatEngine.ValidateFormat(_lastExportPath, _specification, _analysisResult));

            if (violations.Count == 0)
            {
                MessageBox.Show("格式校验通过，所有段落格式均符合规则要求", "校验通过",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                SetStatus("校验通过");
            }
            else
            {
                // At most 20 violations are listed. For 35 violations the preview shows 20 lines
                // and then "… 还有 15 处" (15 more).
                var preview = string.Join("\n",
                    violations.Take(20).Select(v => $"段{v.ParagraphIndex}: {v.Field} 期望={v.Expected} 实际={v.Actual}"));
                if (violations.Count > 20)
                    preview += $"\n... 还有 {violations.Count - 20} 处";

                MessageBox.Show(
                    $"发现 {violations.Count} 处格式不一致:\n\n{preview}",
                    "校验结果", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetStatus($"校验完成，{violations.Count} 处不一致");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("校验失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ValidateBtn.IsEnabled = true;
        }
    }

    // ================================================================
    // 取消操作
    // ================================================================

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        // Cancels whatever currently owns the shared token source. `PlanFormatBtn_Click` uses its
        // own local token source, which this button does not reach.
        _cts?.Cancel();
        SetStatus("正在取消...");
    }

    private void RefreshMappingCompatibility_Click(object sender, RoutedEventArgs e)
    {
        RefreshMappingCompatibility();
    }

    private FormatProfile BuildMappingProfile()
    {
        // Profile sources in priority order: the edited profile file, then a profile adapted from
        // the specification, then the overview's preview profile.
        if (!string.IsNullOrWhiteSpace(_editedProfilePath) && File.Exists(_editedProfilePath))
            return FormatPlanService.LoadProfile(_editedProfilePath);
        if (_specification != null)
            return LegacyPaperFormatProfileAdapter.FromSpecification(_specification, _templatePath);
        return BuildPreviewProfile();
    }

    private void RefreshMappingCompatibility()
    {
        // With no analyses or no rows there is nothing to compare, so the statistics and warning
        // panel are cleared.
        if (_cachedAnalyses == null || _cachedAnalyses.Count == 0 || MappingRows.Count == 0)
        {
            MappingTemplateStatLabel.Text = "";
            MappingSectionStatLabel.Text = "";
            MappingCompatibilityPanel.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var profile = BuildMappingProfile();
            var compatibility = TemplateMappingCompatibility.Analyze(profile, _cachedAnalyses);
            foreach (var row in MappingRows)
            {
                var analysis = row.Analysis;
                var styleKey = analysis?.MappedStyleKey;
                // Each row's mapped style key is resolved against the profile. For example, a row
                // mapped to `"heading2"` in a profile without that style shows "模板缺失" (missing in
                // template), and a row with no key shows "未映射" (unmapped).
                var resolved = TemplateStyleMapping.Resolve(profile, styleKey);
                row.TemplateStyleKey = resolved?.Key ?? "";
                row.TemplateStyleName = resolved?.RoleName ?? "—";
                row.TemplateStatus = resolved != null
                    ? "已匹配"
                    : string.IsNullOrWhiteSpace(styleKey)
                        ? "未映射"
                        : "模板缺失";
            }

            MappingTemplateStatLabel.Text =
                $"模板映射：已匹配 {compatibility.StyleMatched} | 模板缺失 {compatibility.StyleMissing} | 未映射 {compatibility.StyleUnmapped} | 未使用样式 {compatibility.UnusedTemplateStyles.Count}";
            // Region statistics appear only when the profile declares regions; otherwise a single
            // "no regions declared" line is shown.
            MappingSectionStatLabel.Text = compatibility.TemplateHasRegions
                ? $"结构识别：已声明 {compatibility.SectionMatched} | 模板未声明 {compatibility.SectionMissing} | 必需区域未识别 {compatibility.UnusedTemplateRegions.Count}"
                : "结构识别：当前模板未声明区域";
            if (compatibility.Warnings.Count == 0)
            {
                MappingCompatibilityPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                MappingCompatibilityPanel.Visibility = Visibility.Visible;
                MappingCompatibilityText.Text = string.Join("\n", compatibility.Warnings.Select(w => "• " + w));
            }
        }
        catch (Exception ex)
        {
            // A failure is shown inside the compatibility panel rather than in a message box, so
            // refreshing never interrupts the user.
            MappingTemplateStatLabel.Text = "模板映射检查失败";
            MappingSectionStatLabel.Text = "";
            MappingCompatibilityPanel.Visibility = Visibility.Visible;
            MappingCompatibilityText.Text = "• " + ex.Message;
        }
    }

    private async void PlanFormatBtn_Click(object sender, RoutedEventArgs e)
    {
        // Unlike `ExportBtn_Click`, this path needs no AI analysis, only a template and a paper.
        if (_specification == null || string.IsNullOrEmpty(_docPath))
        {
            MessageBox.Show("请先选择格式模板并导入论文文档。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SyncRuleGridToSpec();
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx",
            FileName = Path.GetFileNameWithoutExtension(_docPath) + "_模板排版.docx",
            Title = "保存模板驱动排版结果"
        };
        if (saveDialog.ShowDialog() != true)
            return;

        var outputPath = saveDialog.FileName;
        // An existing output file is deleted without asking; the save dialog's own overwrite
        // prompt is the only confirmation.
        if (File.Exists(outputPath))
        {
            try { File.Delete(outputPath); }
            catch (Exception ex)
            {
                MessageBox.Show("无法覆盖目标文件: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        PlanFormatBtn.IsEnabled = false;
        SetStatus("正在创建排版计划...");
        ExportProgressPanel.Visibility = Visibility.Visible;
        ExportProgress.IsIndeterminate = true;
        ExportProgressMsg.Text = "正在解析模板并创建计划...";

        // A local token source that the shared cancel button does not touch.
        using var cts = new CancellationTokenSource();
        try
        {
            var workDir = Path.Combine(Path.GetTempPath(), "WeldaNia", "format-plans", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            var planPath = Path.Combine(workDir, "plan.json");
            var (profile, legacyTemplatePath, profilePath) = BuildProfile(workDir);
            var operations = new List<string> { "apply_styles", "apply_page_layout" };
            // Optional operations are added only when the profile marks them `"supported"`. For
            // example, capabilities `{build_toc: supported, renumber_headings: unknown}` give the
            // operations apply_styles, apply_page_layout and build_toc.
            if (IsCapabilitySupported(profile, "renumber_headings")) operations.Add("renumber_headings");
            if (IsCapabilitySupported(profile, "format_numeric_citations")) operations.Add("format_numeric_citations");
            if (IsCapabilitySupported(profile, "build_toc")) operations.Add("build_toc");
            // Region assembly also needs at least one cover or part file that exists on disk.
            if (IsCapabilitySupported(profile, "assemble_regions") && HasAssemblableParts(profile)) operations.Add("assemble_regions");
            var plan = FormatPlanService.Create(profile, _docPath, outputPath, profilePath, operations);
            var planValidation = FormatPlanService.ValidatePlan(plan, profile);
            if (!planValidation.IsValid)
            {
                MessageBox.Show("排版计划校验失败:\n" + string.Join("\n", planValidation.Errors),
                    "计划不可执行", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var blockers = FormatPlanExecutor.GetExecutionBlockers(plan, profile);
            if (blockers.Count > 0)
            {
                MessageBox.Show("当前计划包含尚未实现或不可用的能力:\n\n- " + string.Join("\n- ", blockers),
                    "计划不可执行", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            FormatPlanService.SavePlan(plan, planPath);
            ExportProgressMsg.Text = "等待确认...";
            await FormatPlanExecutor.ExecuteAsync(
                planPath,
                profilePath,
                _docPath,
                outputPath,
                legacyTemplatePath,
                cts.Token,
                confirmAsync: ConfirmPlanAsync);

            _lastExportPath = outputPath;
            // The analysis-based validator is not used after template-driven formatting, because
            // no AI analysis was applied.
            ValidateBtn.IsEnabled = false;
            MarkFlowCompleted();
            SetStatus("模板驱动排版完成");
            _ = UsageLogService.RecordWordFormatExportAsync(Path.GetFileName(outputPath));

            if (MessageBox.Show("排版完成。\n\n输出：\n" + outputPath + "\n\n目录和页码请在 Word 中更新域。\n\n是否立即打开？",
                    "排版完成", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo { FileName = outputPath, UseShellExecute = true });
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus("已取消模板驱动排版");
        }
        catch (Exception ex)
        {
            SetStatus("模板驱动排版失败");
            MessageBox.Show("模板驱动排版失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ExportProgress.IsIndeterminate = false;
            ExportProgressPanel.Visibility = Visibility.Collapsed;
            PlanFormatBtn.IsEnabled = true;
        }
    }

    private (FormatProfile Profile, string? LegacyStylesPath, string ProfilePath) BuildProfile(string workDir)
    {
        // Four branches, checked in order. A DOCX template with a specification comes first. Next
        // comes an edited profile file, then a JSON template. Last is the fallback for PDF and DOC
        // templates, which writes legacy JSON. Every branch saves a profile file and returns it
        // with its path.
        var profilePath = Path.Combine(workDir, "profile.json");
        var inputExt = string.IsNullOrWhiteSpace(_templatePath) ? "" : Path.GetExtension(_templatePath).ToLowerInvariant();
        if (inputExt == ".docx" && _specification != null && File.Exists(_templatePath))
        {
            // DOCX branch: the specification is adapted and its only source becomes the template
            // file, stored with its full path and hash.
            var profile = LegacyPaperFormatProfileAdapter.FromSpecification(_specification);
            profile.Sources.Clear();
            profile.Sources.Add(new FormatProfileSource
            {
                Path = Path.GetFullPath(_templatePath),
                Kind = "word-template",
                Sha256 = FormatPlanService.ComputeFileSha256(_templatePath)
            });
            // Styles that start on a new page are recorded before the edited profile is merged,
            // and are marked again afterwards.
            var pageBreakHeadings = profile.Styles
                .Where(pair => pair.Value.PageBreakBefore == true)
                .Select(pair => pair.Key)
                .ToList();

            if (!string.IsNullOrWhiteSpace(_editedProfilePath) && File.Exists(_editedProfilePath))
            {
                var editedProfile = FormatPlanService.LoadProfile(_editedProfilePath);
                // Edited styles are only added. Styles that already come from the specification
                // keep their specification values.
                foreach (var (styleName, styleProfile) in editedProfile.Styles)
                {
                    if (!profile.Styles.ContainsKey(styleName))
                        profile.Styles[styleName] = styleProfile;
                }
                // Layout values, capabilities and non-empty part lists from the edited profile
                // replace the adapted ones.
                MergeProfileLayout(profile.Layout, editedProfile.Layout);
                foreach (var (capability, state) in editedProfile.Capabilities)
                    profile.Capabilities[capability] = state;
                if (editedProfile.Cover != null)
                    profile.Cover = editedProfile.Cover;
                if (editedProfile.FrontParts.Count > 0)
                    profile.FrontParts = editedProfile.FrontParts;
                if (editedProfile.BackParts.Count > 0)
                    profile.BackParts = editedProfile.BackParts;
            }

            // Every style that had a page break from the specification still has one after the
            // merge.
            foreach (var styleName in pageBreakHeadings)
            {
                if (profile.Styles.TryGetValue(styleName, out var style))
                    style.PageBreakBefore = true;
            }
            FormatPlanService.SaveProfile(profile, profilePath);
            return (profile, null, profilePath);
        }

        if (!string.IsNullOrWhiteSpace(_editedProfilePath) && File.Exists(_editedProfilePath))
        {
            var profile = FormatPlanService.LoadProfile(_editedProfilePath);
            var hasLegacySource = profile.Sources.Any(s => s.Kind == "legacy-json");
            var hasWordTemplateSource = profile.Sources.Any(s => s.Kind == "word-template" && !string.IsNullOrWhiteSpace(s.Path) && File.Exists(s.Path));
            // An edited profile with no legacy source and no existing Word template is rebuilt on
            // top of the specification. Its styles override the adapted ones and its layout is
            // merged in.
            if (!hasLegacySource && !hasWordTemplateSource && _specification != null)
            {
                var legacyPath = Path.Combine(workDir, "legacy-imported.json");
                var legacyExport = new FormatTemplateExport { Specification = _specification };
                File.WriteAllText(legacyPath, SpecificationParseService.SerializeTemplateToJson(legacyExport));
                var adapted = LegacyPaperFormatProfileAdapter.FromSpecification(_specification, legacyPath);
                foreach (var (styleName, styleProfile) in profile.Styles)
                    adapted.Styles[styleName] = styleProfile;
                MergeProfileLayout(adapted.Layout, profile.Layout);
                FormatPlanService.SaveProfile(adapted, profilePath);
                return (adapted, legacyPath, profilePath);
            }
            // A legacy-sourced profile gets its legacy JSON regenerated from the edited profile,
            // so the executor's legacy input matches the edits. The legacy source entry is then
            // replaced with the new file and its hash.
            if (hasLegacySource)
            {
                var legacyEdited = Path.Combine(workDir, "legacy-template-edited.json");
                var legacyExport = new FormatTemplateExport { Specification = FormatProfileLegacyWriter.ToSpecification(profile) };
                File.WriteAllText(legacyEdited, SpecificationParseService.SerializeTemplateToJson(legacyExport));
                profile.Sources.RemoveAll(s => s.Kind == "legacy-json");
                profile.Sources.Add(new FormatProfileSource
                {
                    Path = legacyEdited,
                    Kind = "legacy-json",
                    Sha256 = FormatPlanService.ComputeFileSha256(legacyEdited)
                });
                var editedProfilePath = Path.Combine(workDir, "profile-edited.json");
                FormatPlanService.SaveProfile(profile, editedProfilePath);
                return (profile, legacyEdited, editedProfilePath);
            }
            // The edited profile already points at an existing Word template, so it is returned
            // as-is, using its own path rather than one in `workDir`.
            return (profile, null, _editedProfilePath);
        }

        if (inputExt == ".json" && File.Exists(_templatePath))
        {
            // A JSON template is read by the inspector, and any legacy-json source it reports
            // becomes the legacy styles path.
            var profile = FormatTemplateInspector.Inspect(_templatePath);
            var legacyPath = profile.Sources.FirstOrDefault(s => s.Kind == "legacy-json")?.Path;
            FormatPlanService.SaveProfile(profile, profilePath);
            return (profile, legacyPath, profilePath);
        }

        // PDF/DOC 等路径：先落地 legacy JSON，再转换为 Profile
        var fallbackLegacy = Path.Combine(workDir, "legacy-template.json");
        // This fallback assumes `_specification` is set. Every caller either checks that first or
        // reaches this point after a template was parsed.
        var export = new FormatTemplateExport { Specification = _specification! };
        File.WriteAllText(fallbackLegacy, SpecificationParseService.SerializeTemplateToJson(export));
        var fallbackProfile = LegacyPaperFormatProfileAdapter.FromSpecification(_specification!, fallbackLegacy);
        FormatPlanService.SaveProfile(fallbackProfile, profilePath);
        return (fallbackProfile, fallbackLegacy, profilePath);
    }

    private static void MergeProfileLayout(FormatLayoutProfile target, FormatLayoutProfile source)
    {
        if (source == null)
            return;
        // Only values present in `source` override `target`. Margins are merged side by side: for
        // example, target Top 25 with source Top null and Left 30 gives Top 25, Left 30.
        if (!string.IsNullOrWhiteSpace(source.PageSize))
            target.PageSize = source.PageSize;
        if (source.Columns.HasValue)
            target.Columns = source.Columns;
        if (source.ColumnGapMm.HasValue)
            target.ColumnGapMm = source.ColumnGapMm;
        if (!string.IsNullOrWhiteSpace(source.ColumnSpanMode))
            target.ColumnSpanMode = source.ColumnSpanMode;
        if (source.MarginsMm != null)
        {
            target.MarginsMm ??= new FormatMarginsProfile();
            target.MarginsMm.Top = source.MarginsMm.Top ?? target.MarginsMm.Top;
            target.MarginsMm.Bottom = source.MarginsMm.Bottom ?? target.MarginsMm.Bottom;
            target.MarginsMm.Left = source.MarginsMm.Left ?? target.MarginsMm.Left;
            target.MarginsMm.Right = source.MarginsMm.Right ?? target.MarginsMm.Right;
            target.MarginsMm.Gutter = source.MarginsMm.Gutter ?? target.MarginsMm.Gutter;
        }
        if (source.HeaderDistanceMm.HasValue)
            target.HeaderDistanceMm = source.HeaderDistanceMm;
        if (source.FooterDistanceMm.HasValue)
            target.FooterDistanceMm = source.FooterDistanceMm;
        // The header/footer object is replaced as a whole, and sections are replaced only when
        // `source` has at least one.
        if (source.HeaderFooter != null)
            target.HeaderFooter = source.HeaderFooter;
        if (source.Sections.Count > 0)
            target.Sections = source.Sections;
    }

    private static bool IsCapabilitySupported(FormatProfile profile, string capability)
    {
        // A missing key counts as not supported; the value comparison ignores case.
        return profile.Capabilities.TryGetValue(capability, out var value)
               && string.Equals(value, "supported", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasAssemblableParts(FormatProfile profile)
    {
        // Looks at the cover, front parts and back parts together and needs only one part with an
        // existing file.
        return new[] { profile.Cover }.Where(part => part != null).Cast<FormatPartProfile>()
                   .Concat(profile.FrontParts ?? new List<FormatPartProfile>())
                   .Concat(profile.BackParts ?? new List<FormatPartProfile>())
                   .Any(part => !string.IsNullOrWhiteSpace(part.SourcePath) && File.Exists(part.SourcePath!));
    }

    // ================================================================
    // 模板概览页（新）
    // ================================================================

    private bool IsDocxTemplate()
    {
        // True only for an existing file with a `.docx` extension. It gates cover extraction and
        // the button that starts it.
        return !string.IsNullOrWhiteSpace(_templatePath)
               && File.Exists(_templatePath)
               && string.Equals(Path.GetExtension(_templatePath), ".docx", StringComparison.OrdinalIgnoreCase);
    }

    private string EnsureEditableProfilePath()
    {
        // An existing edited profile is reused. Otherwise a fresh one is built in a new folder and
        // becomes the edited profile from then on.
        if (!string.IsNullOrWhiteSpace(_editedProfilePath) && File.Exists(_editedProfilePath))
            return _editedProfilePath!;

        var workDir = Path.Combine(Path.GetTempPath(), "WeldaNia", "format-profiles", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        // `_editedProfilePath` is unusable at this point, so `BuildProfile` skips its
        // edited-profile branches.
        var (_, _, profilePath) = BuildProfile(workDir);
        _editedProfilePath = profilePath;
        return profilePath;
    }

    private void ExtractCoverFromTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!IsDocxTemplate())
        {
            MessageBox.Show("当前模板不是 DOCX，无法提取封面。请使用 DOCX 模板。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx",
            FileName = "封面.docx",
            Title = "保存提取的封面"
        };
        if (saveDialog.ShowDialog() != true)
            return;

        try
        {
            // The extractor writes the cover DOCX to the chosen path and reports the boundary,
            // paragraph count and warnings shown below.
            var result = DocxCoverExtractor.Extract(_templatePath, saveDialog.FileName);
            var profilePath = EnsureEditableProfilePath();
            var profile = FormatPlanService.LoadProfile(profilePath);
            // The extracted file replaces any previous cover, and the profile is saved back to the
            // editable path.
            profile.Cover = new FormatPartProfile
            {
                Id = "cover",
                DisplayName = "封面",
                Role = "cover",
                SourcePath = Path.GetFullPath(saveDialog.FileName),
                Baseline = false
            };
            FormatPlanService.SaveProfile(profile, profilePath);
            _editedProfilePath = profilePath;
            InvalidateInlineEditor();

            // If an inline tab is open it is reloaded at once; otherwise it reloads the next time
            // it is opened.
            if (RightTabs.SelectedItem == InlinePartsTab || RightTabs.SelectedItem == InlinePageTab)
                EnsureInlineEditorLoaded(force: true);

            RefreshTemplateOverview();
            RefreshMappingCompatibility();
            SetStatus("封面已提取并加入模板 Profile");

            var warningText = result.Warnings.Count == 0
                ? ""
                : "\n\n提示：\n- " + string.Join("\n- ", result.Warnings);
            MessageBox.Show(
                $"封面已提取：\n{saveDialog.FileName}\n\n边界：{result.Boundary}\n段落数：{result.ParagraphCount}\n\n" +
                $"已加入模板 Profile，生成排版计划时会自动装配封面。{warningText}",
                "提取封面", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("提取封面失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ProfileEditBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_specification == null)
        {
            MessageBox.Show("请先选择格式模板。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rule-grid edits are written back first, because `BuildProfile` adapts the specification.
        SyncRuleGridToSpec();
        try
        {
            var workDir = Path.Combine(Path.GetTempPath(), "WeldaNia", "format-profiles", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            // The editor edits this file in place. Usually it is a new file in `workDir`, but it
            // can be the current edited profile when `BuildProfile` returns that one unchanged.
            var (_, _, profilePath) = BuildProfile(workDir);

            var editor = new FormatProfileEditorWindow(profilePath)
            {
                Owner = Window.GetWindow(this)
            };
            // The file is adopted as the edited profile only when the editor closes with OK.
            if (editor.ShowDialog() == true)
            {
                _editedProfilePath = profilePath;
                InvalidateInlineEditor();
                if (RightTabs.SelectedItem == InlinePartsTab || RightTabs.SelectedItem == InlinePageTab)
                    EnsureInlineEditorLoaded(force: true);
                RefreshTemplateOverview();
                SetStatus("模板 Profile 已更新");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开 Profile 编辑器失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static Task<bool> ConfirmPlanAsync(FormatPlan plan)
    {
        // The confirmation lists the capability names of enabled operations, joined with "、",
        // followed by the output path.
        var ops = string.Join("、", plan.Operations.Where(o => o.Enabled).Select(o => o.Capability));
        var message = $"将执行：\n{ops}\n\n输出：\n{plan.OutputPath}\n\n确认开始排版？";
        // `Dispatcher.Invoke` shows the dialog on the UI thread whichever thread calls this. The
        // answer is returned as an already-completed task.
        return Task.FromResult(Application.Current.Dispatcher.Invoke(() =>
            MessageBox.Show(message, "确认排版计划", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes));
    }

    private void RightTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `SelectionChanged` also bubbles up from grids and combo boxes inside the tabs, so only
        // changes of `RightTabs` itself are handled.
        if (e.OriginalSource != RightTabs)
            return;

        // Tab selection can change while the page is still loading; the editor is not loaded
        // before then.
        if (!IsLoaded)
            return;

        if (RightTabs.SelectedItem == InlinePageTab || RightTabs.SelectedItem == InlinePartsTab)
            EnsureInlineEditorLoaded();
    }

    private void InlineOpenParts_Click(object sender, RoutedEventArgs e)
    {
        // Switches the outer workspace to its first tab before selecting the parts tab inside it.
        WorkspaceTabs.SelectedIndex = 0;
        RightTabs.SelectedItem = InlinePartsTab;
    }

    private void InvalidateInlineEditor()
    {
        _inlineProfile = null;
        _inlineParts.Clear();
    }

    private void EnsureInlineEditorLoaded(bool force = false)
    {
        // Without a template both inline tabs show placeholders and any cached profile is dropped.
        if (_specification == null)
        {
            InlinePagePlaceholder.Visibility = Visibility.Visible;
            InlinePagePanel.Visibility = Visibility.Collapsed;
            InlinePartsPlaceholder.Visibility = Visibility.Visible;
            InlinePartsPanel.Visibility = Visibility.Collapsed;
            InvalidateInlineEditor();
            return;
        }

        // The profile is loaded lazily once. `force` reloads it after another path has changed the
        // profile file.
        if (!force && _inlineProfile != null)
            return;

        try
        {
            // The editable profile may be built from the specification, so grid edits are synced
            // into it first.
            SyncRuleGridToSpec();
            var profilePath = EnsureEditableProfilePath();
            var profile = FormatPlanService.LoadProfile(profilePath);
            _inlineProfile = profile;
            LoadInlineLayout(profile);
            LoadInlineParts(profile);

            InlinePagePlaceholder.Visibility = Visibility.Collapsed;
            InlinePagePanel.Visibility = Visibility.Visible;
            InlinePartsPlaceholder.Visibility = Visibility.Collapsed;
            InlinePartsPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            SetStatus("加载模板页面与材料失败: " + ex.Message);
        }
    }

    private void LoadInlineLayout(FormatProfile profile)
    {
        _inlineSuppressSave = true;
        try
        {
            // `??=` creates missing layout and margin objects on the profile itself, so later
            // saves can write into them.
            var layout = profile.Layout ??= new FormatLayoutProfile();
            var margins = layout.MarginsMm ??= new FormatMarginsProfile();
            InlinePageSizeBox.Text = layout.PageSize ?? "";
            // Columns show as 1 when unset, and numbers are formatted without culture-specific
            // separators.
            InlineColumnsBox.Text = (layout.Columns ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            InlineColumnGapBox.Text = FormatNumber(layout.ColumnGapMm);
            InlineMarginTopBox.Text = FormatNumber(margins.Top);
            InlineMarginBottomBox.Text = FormatNumber(margins.Bottom);
            InlineMarginLeftBox.Text = FormatNumber(margins.Left);
            InlineMarginRightBox.Text = FormatNumber(margins.Right);
            InlineGutterBox.Text = FormatNumber(margins.Gutter);
            InlineHeaderDistanceBox.Text = FormatNumber(layout.HeaderDistanceMm);
            InlineFooterDistanceBox.Text = FormatNumber(layout.FooterDistanceMm);
        }
        finally
        {
            _inlineSuppressSave = false;
        }
    }

    private void InlineLayoutBox_LostFocus(object sender, RoutedEventArgs e)
    {
        SaveInlineLayout();
    }

    private void SaveInlineLayout()
    {
        // Does nothing while boxes are being filled or before a profile is loaded.
        if (_inlineSuppressSave || _inlineProfile == null)
            return;

        try
        {
            var profile = _inlineProfile;
            var layout = profile.Layout ??= new FormatLayoutProfile();
            var margins = layout.MarginsMm ??= new FormatMarginsProfile();
            var pageSize = InlinePageSizeBox.Text?.Trim();
            // A blank page size keeps the old one. Columns must parse as an integer and are
            // clamped to 1–9, so "12" becomes 9 and "0" becomes 1.
            if (!string.IsNullOrWhiteSpace(pageSize))
                layout.PageSize = pageSize;
            if (TryParseInt(InlineColumnsBox.Text, out var columns))
                layout.Columns = Math.Clamp(columns, 1, 9);
            // Blank or unparsable numeric boxes keep the previous value, through `ParseNumberOr`.
            layout.ColumnGapMm = ParseNumberOr(InlineColumnGapBox.Text, layout.ColumnGapMm);
            margins.Top = ParseNumberOr(InlineMarginTopBox.Text, margins.Top);
            margins.Bottom = ParseNumberOr(InlineMarginBottomBox.Text, margins.Bottom);
            margins.Left = ParseNumberOr(InlineMarginLeftBox.Text, margins.Left);
            margins.Right = ParseNumberOr(InlineMarginRightBox.Text, margins.Right);
            margins.Gutter = ParseNumberOr(InlineGutterBox.Text, margins.Gutter);
            layout.HeaderDistanceMm = ParseNumberOr(InlineHeaderDistanceBox.Text, layout.HeaderDistanceMm);
            layout.FooterDistanceMm = ParseNumberOr(InlineFooterDistanceBox.Text, layout.FooterDistanceMm);
            // The whole profile, parts included, is written back to the editable profile file.
            PersistInlineProfile("模板页面设置已保存");
        }
        catch (Exception ex)
        {
            SetStatus("保存页面设置失败: " + ex.Message);
        }
    }

    private void LoadInlineParts(FormatProfile profile)
    {
        // Rows are listed as cover, then front parts, then back parts. Each row's role comes from
        // its list, not from its stored `Role`.
        _inlineParts.Clear();
        if (profile.Cover != null)
            _inlineParts.Add(InlinePartRow.From(profile.Cover, "cover"));
        foreach (var part in profile.FrontParts ?? Enumerable.Empty<FormatPartProfile>())
            _inlineParts.Add(InlinePartRow.From(part, "front"));
        foreach (var part in profile.BackParts ?? Enumerable.Empty<FormatPartProfile>())
            _inlineParts.Add(InlinePartRow.From(part, "back"));
        // Reassigned on every load. The collection is cleared and refilled rather than replaced,
        // so this binds the same object again.
        InlinePartsGrid.ItemsSource = _inlineParts;
    }

    private void InlineAddPart_Click(object sender, RoutedEventArgs e)
    {
        // The first added row becomes the cover if none exists; later rows are front parts with
        // "front-" plus six hex characters as the Id.
        var hasCover = _inlineParts.Any(part => string.Equals(part.Role, "cover", StringComparison.OrdinalIgnoreCase));
        var row = new InlinePartRow
        {
            Role = hasCover ? "front" : "cover",
            Id = hasCover ? "front-" + Guid.NewGuid().ToString("N")[..6] : "cover",
            DisplayName = hasCover ? "前置件" : "封面",
            SourcePath = ""
        };
        // The new row is not saved yet. `SaveInlineParts` drops rows without a source path, so it
        // is kept only once a file is chosen.
        _inlineParts.Add(row);
        InlinePartsGrid.SelectedItem = row;
        InlinePartsGrid.ScrollIntoView(row);
    }

    private void InlineDeletePart_Click(object sender, RoutedEventArgs e)
    {
        var selected = InlinePartsGrid.SelectedItems.OfType<InlinePartRow>().ToList();
        if (selected.Count == 0)
            return;
        foreach (var row in selected)
            _inlineParts.Remove(row);
        SaveInlineParts("模板材料已保存");
    }

    private void InlinePickPartFile_Click(object sender, RoutedEventArgs e)
    {
        // Each row's pick button carries its row in `Tag`.
        if (sender is not Button button || button.Tag is not InlinePartRow row)
            return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx",
            Title = "选择整页材料 DOCX"
        };
        if (dlg.ShowDialog() != true)
            return;

        row.SourcePath = dlg.FileName;
        if (string.IsNullOrWhiteSpace(row.DisplayName))
            row.DisplayName = Path.GetFileNameWithoutExtension(dlg.FileName);
        // A chosen file whose name contains "封面" (cover) turns the row into a cover row.
        if (row.Role != "cover" && Path.GetFileName(dlg.FileName).Contains("封面", StringComparison.Ordinal))
            row.Role = "cover";
        // A blank Id is filled with the role followed by six hex characters, for example
        // "back-1a2b3c".
        if (string.IsNullOrWhiteSpace(row.Id))
            row.Id = row.Role + "-" + Guid.NewGuid().ToString("N")[..6];
        if (row.Role == "cover")
        {
            if (string.IsNullOrWhiteSpace(row.Id))
                row.Id = "cover";
            if (string.IsNullOrWhiteSpace(row.DisplayName))
                row.DisplayName = "封面";
        }
        SaveInlineParts("模板材料已保存");
    }

    private void InlinePartPath_LostFocus(object sender, RoutedEventArgs e)
    {
        // Deferred at background priority so the binding has written the edited path into the row
        // before saving.
        Dispatcher.BeginInvoke(new Action(() => SaveInlineParts("模板材料已保存")),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void InlinePartsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() => SaveInlineParts("模板材料已保存")),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SaveInlineParts(string status = "模板材料已保存")
    {
        if (_inlineProfile == null)
            return;

        try
        {
            // Only the first cover row with a path becomes the cover; other cover rows are
            // dropped.
            var rows = _inlineParts.ToList();
            var cover = rows.FirstOrDefault(row => string.Equals(row.Role, "cover", StringComparison.OrdinalIgnoreCase)
                                                   && !string.IsNullOrWhiteSpace(row.SourcePath));
            _inlineProfile.Cover = cover?.ToProfile();
            // Rows without a path, and rows whose role is not cover, front or back, are left out.
            // For example, a back row with an empty path is not saved.
            _inlineProfile.FrontParts = rows
                .Where(row => string.Equals(row.Role, "front", StringComparison.OrdinalIgnoreCase))
                .Select(row => row.ToProfile())
                .Where(part => !string.IsNullOrWhiteSpace(part.SourcePath))
                .ToList();
            _inlineProfile.BackParts = rows
                .Where(row => string.Equals(row.Role, "back", StringComparison.OrdinalIgnoreCase))
                .Select(row => row.ToProfile())
                .Where(part => !string.IsNullOrWhiteSpace(part.SourcePath))
                .ToList();
            PersistInlineProfile(status);
        }
        catch (Exception ex)
        {
            SetStatus("保存模板材料失败: " + ex.Message);
        }
    }

    private void PersistInlineProfile(string status)
    {
        // Saving needs a loaded profile; otherwise the edits have nowhere to go.
        if (_inlineProfile == null)
            return;
        try
        {
            // The same editable profile path used by the overview and by `BuildProfile`, so saved
            // edits affect the next plan.
            var profilePath = EnsureEditableProfilePath();
            FormatPlanService.SaveProfile(_inlineProfile, profilePath);
            _editedProfilePath = profilePath;
            RefreshTemplateOverview();
            SetStatus(status);
        }
        catch (Exception ex)
        {
            SetStatus("保存模板 Profile 失败: " + ex.Message);
        }
    }

    private static string FormatNumber(double? value)
    {
        // At most two decimals in invariant culture: 25.4 → "25.4", 30 → "30", null → "".
        return value.HasValue ? value.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    private static double? ParseNumberOr(string? text, double? fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;
        // Full-width "。" and "，" are read as decimal points, so "2，5" parses as 2.5. Text that
        // still fails to parse returns `fallback`.
        return double.TryParse(text.Trim().Replace('。', '.').Replace('，', '.'),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var value)
            ? value
            : fallback;
    }

    private static bool TryParseInt(string? text, out int value)
    {
        // Blank text and non-integers both return false with `value` 0.
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        return int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private void OverviewRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshTemplateOverview();
    }

    private void MappingAnalyze_Click(object sender, RoutedEventArgs e)
    {
        // Delegates only while analysis is possible. Otherwise it explains why; during a running
        // analysis it does nothing.
        if (AnalyzeBtn.IsEnabled)
        {
            AnalyzeBtn_Click(sender, e);
        }
        else if (_specification == null || string.IsNullOrEmpty(_docPath))
        {
            SetStatus("请先选择格式模板并导入论文文档");
        }
        else if (_analysisCompleted)
        {
            SetStatus("AI 分析已完成；可继续修改映射或导出");
        }
    }

    private void OverviewOpenStyles_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceTabs.SelectedIndex = 0;
        // Index 1 of the right tabs is taken to be the style-rule tab.
        RightTabs.SelectedIndex = 1;
    }

    private void OverviewOpenDescription_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceTabs.SelectedIndex = 0;
        RightTabs.SelectedItem = DescriptionTab;
    }

    private void RefreshTemplateOverview()
    {
        // Without a template the overview shows only its placeholder.
        if (_specification == null)
        {
            OverviewPlaceholder.Visibility = Visibility.Visible;
            OverviewPlaceholder.Text = "导入格式模板后，此处将显示解析状态总览";
            OverviewPanel.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            // The overview prefers the edited profile, then the inspected template file, then the
            // specification.
            var profile = BuildPreviewProfile();
            OverviewPlaceholder.Visibility = Visibility.Collapsed;
            OverviewPanel.Visibility = Visibility.Visible;

            OverviewTitleText.Text = string.IsNullOrWhiteSpace(profile.Name) ? "未命名模板" : profile.Name;
            OverviewMetaText.Text = $"ID: {profile.Id}    类型: {KindLabel(profile.DocumentKind)}    后端: {profile.Backend}";
            OverviewSourceText.Text = profile.Sources.Count == 0
                ? "来源: 当前解析结果"
                : "来源: " + string.Join("；", profile.Sources.Select(s => $"{SourceKindLabel(s.Kind)} {Path.GetFileName(s.Path)}"));
            // The missing-style count comes from `PopulateRuleGrid`, not from the profile.
            OverviewStatsText.Text = $"样式 {profile.Styles.Count} 项（缺失 {_missingStyleCount}） · 区域 {profile.Regions.Count} 项 · 未知项 {profile.Unknowns.Count} 项 · 来源 {profile.Sources.Count} 项";

            OverviewStyleStatusText.Text = _missingStyleCount == 0
                ? $"已解析 {profile.Styles.Count} 项样式，未发现缺失。"
                : $"已解析 {profile.Styles.Count} 项样式，缺失 {_missingStyleCount} 项。缺失项会在“样式规范”中红色标出，可手动补充。";

            OverviewCapabilitiesGrid.ItemsSource = OverviewCapabilities.Select(def =>
            {
                // A capability missing from the profile shows as "unknown", and its description
                // asks the user to confirm it.
                var state = profile.Capabilities.TryGetValue(def.Key, out var value) ? value : "unknown";
                return new ProfileCapabilityRow
                {
                    Capability = def.Key,
                    DisplayName = def.Label,
                    State = state,
                    StateLabel = CapabilityStateLabel(state),
                    Description = state == "unknown"
                        ? $"{def.Description}（模板未明确声明，需要确认）"
                        : def.Description
                };
            }).ToList();

            OverviewLayoutText.Text = BuildLayoutSummary(profile.Layout);
            // Regions are listed by their `Order`, whatever their order in the profile.
            OverviewRegionsGrid.ItemsSource = profile.Regions
                .OrderBy(region => region.Order)
                .Select(region => new ProfileRegionPreviewRow
                {
                    Role = region.Role,
                    DisplayName = region.DisplayName,
                    RequiredLabel = region.Required ? "是" : "否",
                    Order = region.Order,
                    NewPageLabel = region.StartsNewPage ? "是" : "否"
                })
                .ToList();

            var parts = new List<ProfilePartPreviewRow>();
            if (profile.Cover != null)
                parts.Add(ToPartRow(profile.Cover, "封面"));
            parts.AddRange(profile.FrontParts.Select(part => ToPartRow(part, "前置件")));
            parts.AddRange(profile.BackParts.Select(part => ToPartRow(part, "后置件")));
            OverviewPartsGrid.ItemsSource = parts;

            // Unknown items are numbered from 1, one per line.
            OverviewUnknownsText.Text = profile.Unknowns.Count == 0
                ? "未发现未知项。"
                : string.Join("\n", profile.Unknowns.Select((text, index) => $"{index + 1}. {text}"));

            OverviewSourcesGrid.ItemsSource = profile.Sources.Select(source => new ProfileSourcePreviewRow
            {
                Kind = SourceKindLabel(source.Kind),
                File = string.IsNullOrWhiteSpace(source.Path) ? "—" : Path.GetFileName(source.Path),
                Sha256 = string.IsNullOrWhiteSpace(source.Sha256) ? "—" : source.Sha256![..System.Math.Min(12, source.Sha256!.Length)] + "…"
            }).ToList();

            // The overview refresh also refreshes the mapping compatibility, since both depend on
            // the same profile.
            RefreshMappingCompatibility();
        }
        catch (Exception ex)
        {
            OverviewPlaceholder.Visibility = Visibility.Visible;
            OverviewPlaceholder.Text = "模板概览生成失败: " + ex.Message;
            OverviewPanel.Visibility = Visibility.Collapsed;
        }
    }

    private FormatProfile BuildPreviewProfile()
    {
        // If the inspector fails on a JSON or DOCX template, the specification adapter is used
        // without any message.
        if (!string.IsNullOrWhiteSpace(_editedProfilePath) && File.Exists(_editedProfilePath))
            return FormatPlanService.LoadProfile(_editedProfilePath);
        if (!string.IsNullOrWhiteSpace(_templatePath) && File.Exists(_templatePath))
        {
            var ext = Path.GetExtension(_templatePath).ToLowerInvariant();
            if (ext == ".json" || ext == ".docx")
            {
                try
                {
                    return FormatTemplateInspector.Inspect(_templatePath);
                }
                catch { }
            }
        }
        return LegacyPaperFormatProfileAdapter.FromSpecification(_specification!, _templatePath);
    }

    private static ProfilePartPreviewRow ToPartRow(FormatPartProfile part, string role)
    {
        // Status is "未配置" (not set) for no path, "存在" (present) for an existing file, and "缺失"
        // (missing) otherwise.
        var status = string.IsNullOrWhiteSpace(part.SourcePath)
            ? "未配置"
            : (File.Exists(part.SourcePath) ? "存在" : "缺失");
        return new ProfilePartPreviewRow
        {
            Role = role,
            Id = part.Id,
            DisplayName = part.DisplayName,
            SourceFile = string.IsNullOrWhiteSpace(part.SourcePath) ? "—" : Path.GetFileName(part.SourcePath),
            Status = status
        };
    }

    private static string BuildLayoutSummary(FormatLayoutProfile layout)
    {
        // Missing margins and header/footer values print as "—" rather than failing.
        var margins = layout.MarginsMm ?? new FormatMarginsProfile();
        var sb = new StringBuilder();
        sb.AppendLine($"纸张：{layout.PageSize ?? "未指定"}    栏数：{(layout.Columns ?? 1)}    栏间距：{Fmt(layout.ColumnGapMm)} mm");
        sb.AppendLine($"页边距：上 {Fmt(margins.Top)} / 下 {Fmt(margins.Bottom)} / 左 {Fmt(margins.Left)} / 右 {Fmt(margins.Right)} mm");
        sb.AppendLine($"页眉距顶：{Fmt(layout.HeaderDistanceMm)} mm    页脚距底：{Fmt(layout.FooterDistanceMm)} mm");
        var hf = layout.HeaderFooter;
        sb.AppendLine($"页眉页脚：{(hf?.Enabled == true ? "启用" : "未启用")}    奇偶页不同：{(hf?.DifferentOddEven == true ? "是" : "否")}");
        if (!string.IsNullOrWhiteSpace(hf?.PageNumberPosition))
            sb.AppendLine($"页码位置：{hf!.PageNumberPosition}");
        // The page-number line and the section count are printed only when those values are
        // present.
        if (layout.Sections?.Count > 0)
            sb.AppendLine($"分节：{layout.Sections.Count} 个");
        return sb.ToString().TrimEnd();
    }

    private static string Fmt(double? value)
    {
        // Uses the current culture, unlike `FormatNumber`, because this text is only displayed.
        return value.HasValue ? value.Value.ToString("0.##") : "—";
    }

    /// <summary>
    /// Unrecognised states, kinds and source kinds pass through unchanged.
    /// </summary>
    private static string CapabilityStateLabel(string state) => state switch
    {
        "supported" => "支持",
        "unsupported" => "不支持",
        "not_applicable" => "不适用",
        "unknown" => "待确认",
        _ => state
    };

    private static string KindLabel(string kind) => kind switch
    {
        "thesis" => "学位论文",
        "journal" => "期刊论文",
        "report" => "报告",
        "custom" => "自定义",
        _ => kind
    };

    private static string SourceKindLabel(string kind) => kind switch
    {
        "legacy-json" => "旧 JSON",
        "word-template" => "DOCX 样板",
        "docx" => "DOCX",
        "json" => "JSON",
        _ => string.IsNullOrWhiteSpace(kind) ? "未知" : kind
    };

    /// <summary>
    /// Editable row for one cover or part. It raises change notifications so roles, Ids and names
    /// changed in code appear in the grid. Setters turn null into empty text and a blank role into
    /// "front".
    /// </summary>
    public sealed class InlinePartRow : INotifyPropertyChanged
    {
        private string _role = "front";
        private string _id = "";
        private string _displayName = "";
        private string _sourcePath = "";
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string Role
        {
            get => _role;
            set
            {
                _role = string.IsNullOrWhiteSpace(value) ? "front" : value;
                Notify(nameof(Role));
            }
        }

        public string Id
        {
            get => _id;
            set
            {
                _id = value ?? "";
                Notify(nameof(Id));
            }
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value ?? "";
                Notify(nameof(DisplayName));
            }
        }

        public string SourcePath
        {
            get => _sourcePath;
            set
            {
                _sourcePath = value ?? "";
                Notify(nameof(SourcePath));
            }
        }

        /// <summary>
        /// The role comes from the list the part was read from rather than the part itself.
        /// </summary>
        public static InlinePartRow From(FormatPartProfile part, string role)
        {
            return new InlinePartRow
            {
                Role = role,
                Id = part.Id,
                DisplayName = part.DisplayName,
                SourcePath = part.SourcePath
            };
        }

        /// <summary>
        /// Values are trimmed and the role is lowercased, so a row typed as "Cover" is saved as
        /// "cover". Parts saved this way always have `Baseline` false.
        /// </summary>
        public FormatPartProfile ToProfile()
        {
            return new FormatPartProfile
            {
                Id = Id?.Trim() ?? "",
                DisplayName = DisplayName?.Trim() ?? "",
                SourcePath = SourcePath?.Trim() ?? "",
                Role = Role?.Trim().ToLowerInvariant() ?? "front",
                Baseline = false
            };
        }
    }

    // ================================================================
    // 模板解析结果 → 规则表格
    // ================================================================

    private void PopulateRuleGrid(PaperFormatSpecification spec)
    {
        // The grid is rebuilt from scratch. Styles with a font name come first, then one row for
        // each missing font reported by the parse service.
        RuleRows.Clear();

        var styleMap = spec.BuildStyleMap();
        foreach (var kv in styleMap)
        {
            var (key, style) = (kv.Key, kv.Value);
            if (string.IsNullOrEmpty(style.Font.FontName))
                continue;
            RuleRows.Add(EditableRuleRow.FromStyle(key, style));
        }

        var missingItems = SpecificationParseService.DetectMissingFonts(spec);
        foreach (var (ruleName, styleKey, matchHint) in missingItems)
        {
            RuleRows.Add(EditableRuleRow.FromMissing(ruleName, styleKey, matchHint));
        }

        // Counts only styles that have a font name, matching the rows added above.
        var parsedCount = styleMap.Count(kv => !string.IsNullOrEmpty(kv.Value.Font.FontName));
        RuleCountLabel.Text = $"已解析: {parsedCount} 条";
        MissingCountLabel.Text = missingItems.Count > 0 ? $"⚠ 缺失: {missingItems.Count} 条" : "";
        // Must be set before `RefreshTemplateOverview` below, which shows this count.
        _missingStyleCount = missingItems.Count;

        RulePlaceholder.Visibility = Visibility.Collapsed;
        RulePanel.Visibility = Visibility.Visible;
        RefreshTemplateOverview();
        WorkspaceTabs.SelectedIndex = 0;
        RightTabs.SelectedIndex = 0;
    }

    /// <summary>
    /// 将 PaperFormatSpecification 渲染为 Markdown 并加载到描述 Tab。
    /// </summary>
    private void PopulateMarkdownTab(PaperFormatSpecification spec)
    {
        // Regenerated from the specification, so any unsaved Markdown edits are discarded and the
        // tab returns to preview mode.
        _formatDescriptionMarkdown = SpecificationParseService.GenerateSpecMarkdown(spec);
        _isEditingMarkdown = false;
        MdEditBox.Text = _formatDescriptionMarkdown;
        MdEditBox.Visibility = Visibility.Collapsed;

        var html = ConvertMarkdownToHtml(_formatDescriptionMarkdown);
        MdBrowser.NavigateToString(html);
        MdBrowser.Visibility = Visibility.Visible;

        MdEditToggleBtn.Content = "✏️ 编辑";
        MdModeLabel.Text = "预览模式";

        MdPlaceholder.Visibility = Visibility.Collapsed;
        MdPanel.Visibility = Visibility.Visible;
    }

    private void MdEditToggle_Click(object sender, RoutedEventArgs e)
    {
        // Leaving edit mode saves the text and re-renders the preview; entering it loads the
        // current text into the editor.
        if (_isEditingMarkdown)
        {
            _formatDescriptionMarkdown = MdEditBox.Text;
            var html = ConvertMarkdownToHtml(_formatDescriptionMarkdown);
            MdBrowser.NavigateToString(html);
            MdEditBox.Visibility = Visibility.Collapsed;
            MdBrowser.Visibility = Visibility.Visible;
            MdEditToggleBtn.Content = "✏️ 编辑";
            MdModeLabel.Text = "预览模式";
            _isEditingMarkdown = false;
        }
        else
        {
            MdEditBox.Text = _formatDescriptionMarkdown;
            MdEditBox.Visibility = Visibility.Visible;
            MdBrowser.Visibility = Visibility.Collapsed;
            MdEditToggleBtn.Content = "👁 预览";
            MdModeLabel.Text = "编辑模式";
            _isEditingMarkdown = true;
        }
    }

    private static string ConvertMarkdownToHtml(string md)
    {
        // A small line-based Markdown renderer. It handles pipe tables, `#` to `###` headings, `-
        // ` bullets and paragraphs. A blank line closes any open list or table.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'/>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:'Microsoft YaHei','Segoe UI',sans-serif;font-size:13.5px;color:#374151;line-height:1.7;padding:20px;margin:0;}");
        sb.AppendLine("h1{font-size:20px;color:#1F2937;border-bottom:2px solid #5B5FED;padding-bottom:6px;margin:16px 0 10px;}");
        sb.AppendLine("h2{font-size:16px;color:#1F2937;margin:14px 0 8px;}");
        sb.AppendLine("h3{font-size:14px;color:#1F2937;margin:12px 0 6px;}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin:8px 0;font-size:12.5px;}");
        sb.AppendLine("th,td{border:1px solid #E4E7ED;padding:6px 10px;text-align:left;}");
        sb.AppendLine("th{background:#F7F8FA;font-weight:600;color:#555;}");
        sb.AppendLine("tr:nth-child(even){background:#FAFBFC;}");
        sb.AppendLine("ul{padding-left:20px;margin:6px 0;}");
        sb.AppendLine("li{margin:3px 0;}");
        sb.AppendLine("strong{color:#1F2937;}");
        sb.AppendLine(".warn{color:#DC2626;font-weight:bold;}");
        sb.AppendLine("</style></head><body>");

        var lines = md.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        bool inTable = false;
        bool inList = false;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var stripped = line.TrimStart();

            if (string.IsNullOrWhiteSpace(line))
            {
                if (inList) { sb.AppendLine("</ul>"); inList = false; }
                if (inTable) { sb.AppendLine("</tbody></table>"); inTable = false; }
                continue;
            }

            // Table separator rows such as `| --- | --- |` contain nothing but pipes, dashes and
            // spaces, and are skipped.
            if (stripped.StartsWith("|") && stripped.Replace("-", "").Replace("|", "").Replace(" ", "").Length == 0)
                continue;

            if (stripped.StartsWith("|") && stripped.EndsWith("|"))
            {
                // Outer pipes are trimmed before splitting, so `| a | b |` gives two cells. The
                // first row of a table becomes the header.
                var cells = stripped.Trim('|').Split('|');
                if (!inTable)
                {
                    sb.AppendLine("<table><thead><tr>");
                    foreach (var c in cells)
                        sb.Append($"<th>{EscapeHtml(c.Trim())}</th>");
                    sb.AppendLine("</tr></thead><tbody>");
                    inTable = true;
                }
                else
                {
                    sb.Append("<tr>");
                    foreach (var c in cells)
                        sb.Append($"<td>{RenderInlineMarkdown(c.Trim())}</td>");
                    sb.AppendLine("</tr>");
                }
                continue;
            }

            // Any non-table line closes an open table before it is rendered.
            if (inTable) { sb.AppendLine("</tbody></table>"); inTable = false; }

            // Headings need their exact prefix followed by a space, so a `####` line is rendered
            // as a plain paragraph.
            if (stripped.StartsWith("### "))
            {
                if (inList) { sb.AppendLine("</ul>"); inList = false; }
                sb.AppendLine($"<h3>{RenderInlineMarkdown(stripped.Substring(4))}</h3>");
            }
            else if (stripped.StartsWith("## "))
            {
                if (inList) { sb.AppendLine("</ul>"); inList = false; }
                sb.AppendLine($"<h2>{RenderInlineMarkdown(stripped.Substring(3))}</h2>");
            }
            else if (stripped.StartsWith("# "))
            {
                if (inList) { sb.AppendLine("</ul>"); inList = false; }
                sb.AppendLine($"<h1>{RenderInlineMarkdown(stripped.Substring(2))}</h1>");
            }
            else if (stripped.StartsWith("- "))
            {
                if (!inList) { sb.AppendLine("<ul>"); inList = true; }
                sb.AppendLine($"<li>{RenderInlineMarkdown(stripped.Substring(2))}</li>");
            }
            else
            {
                if (inList) { sb.AppendLine("</ul>"); inList = false; }
                sb.AppendLine($"<p>{RenderInlineMarkdown(stripped)}</p>");
            }
        }

        // A list or table still open at the end of the text is closed here.
        if (inList) sb.AppendLine("</ul>");
        if (inTable) sb.AppendLine("</tbody></table>");

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    internal static string RenderInlineMarkdown(string text)
    {
        // Escaping first means text from the specification cannot inject tags; only the `<strong>`
        // tags added here remain markup.
        var escaped = EscapeHtml(text);
        // Non-greedy, so `**a** and **b**` gives two separate bold spans.
        return Regex.Replace(escaped, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
    }

    internal static string EscapeHtml(string text)
    {
        // `&` is replaced first so the entities added for `<` and `>` are not escaped twice.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    /// <summary>
    /// 将规则表格中的用户编辑写回 PaperFormatSpecification。
    /// </summary>
    private void SyncRuleGridToSpec()
    {
        if (_specification == null) return;

        foreach (var row in RuleRows)
        {
            // Missing-style rows the user never filled in are skipped, so they do not write empty
            // fonts into the specification.
            if (row.IsMissing && string.IsNullOrWhiteSpace(row.FontNameCN) && string.IsNullOrWhiteSpace(row.FontNameEN)
                && !row.FontSizePt.HasValue && string.IsNullOrWhiteSpace(row.FontSizeLabel))
                continue;
            row.ApplyToSpec(_specification);
        }
    }

    private void RuleGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is EditableRuleRow row && row.IsMissing)
        {
            // Deferred so the edited cell value is in the row before the check. Any font name,
            // size or size label clears the missing flag.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!string.IsNullOrWhiteSpace(row.FontNameCN) || !string.IsNullOrWhiteSpace(row.FontNameEN)
                    || row.FontSizePt.HasValue || !string.IsNullOrWhiteSpace(row.FontSizeLabel))
                {
                    row.IsMissing = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        var newRow = new EditableRuleRow
        {
            RuleName = "新规则",
            StyleKey = "custom_" + RuleRows.Count,
            IsMissing = false
        };

        // New rules are inserted before the first missing row, keeping missing rows at the bottom.
        int insertIndex = RuleRows.Count;
        for (int i = 0; i < RuleRows.Count; i++)
        {
            if (RuleRows[i].IsMissing)
            {
                insertIndex = i;
                break;
            }
        }

        RuleRows.Insert(insertIndex, newRow);
        RuleGrid.SelectedItem = newRow;
        RuleGrid.ScrollIntoView(newRow);

        int parsedCount = RuleRows.Count(r => !r.IsMissing);
        RuleCountLabel.Text = $"规则: {parsedCount} 条";
    }

    private void DeleteRule_Click(object sender, RoutedEventArgs e)
    {
        if (RuleGrid.SelectedItem is EditableRuleRow selected)
        {
            // Both counters are recounted from the remaining rows rather than adjusted.
            RuleRows.Remove(selected);
            int parsedCount = RuleRows.Count(r => !r.IsMissing);
            int missingCount = RuleRows.Count(r => r.IsMissing);
            RuleCountLabel.Text = $"规则: {parsedCount} 条";
            MissingCountLabel.Text = missingCount > 0 ? $"⚠ 缺失: {missingCount} 条" : "";
        }
    }

    // ================================================================
    // 分析结果 → 映射表格（论文原文 ↔ Word样式 对应展示）
    // ================================================================

    private void PopulateMappingGrid(List<EnhancedParagraphAnalysis> analyses)
    {
        // Blank paragraphs are skipped. Consecutive table-like paragraphs are collected and
        // written as one merged row when the run ends.
        _cachedAnalyses = analyses;
        MappingRows.Clear();
        int idx = 1;
        int identifiedCount = 0;
        int unmatchedCount = 0;

        // 表格合并暂存器
        var tableCells = new List<(EnhancedParagraphAnalysis Analysis, string Preview, string FullText, string Source, bool IsUnmatched)>();

        foreach (var a in analyses)
        {
            if (string.IsNullOrWhiteSpace(a.Text)) continue; // 跳过空段落

            bool isUnmatched = a.Source == MappingSource.Unmatched;
            // The identified and unidentified counts are per paragraph. The total shown at the end
            // counts rows, so three table cells plus two paragraphs give 3 rows but 5 counted.
            if (isUnmatched) unmatchedCount++;
            else identifiedCount++;

            string sectionLabel = a.SectionContext switch
            {
                PaperSectionContext.Cover          => "封面",
                PaperSectionContext.AbstractChinese => "中文摘要",
                PaperSectionContext.AbstractEnglish => "英文摘要",
                PaperSectionContext.TableOfContents => "目录",
                PaperSectionContext.Body           => "正文",
                PaperSectionContext.References     => "参考文献",
                PaperSectionContext.Acknowledgment => "致谢",
                PaperSectionContext.Appendix       => "附录",
                PaperSectionContext.Declaration    => "声明",
                _ => ""
            };

            // Word样式匹配索引
            var sourceDesc = a.Source switch
            {
                MappingSource.DirectId  => "内容匹配",
                MappingSource.NameMatch => "语义匹配",
                MappingSource.Heuristic => "规则推断",
                MappingSource.AI        => "AI识别",
                MappingSource.Fallback  => "正文兜底",
                _                       => "未匹配"
            };

            // The Chinese section label is passed to the preview generator.
            string preview = GenerateTextPreview(a.Text, sectionLabel);
            string ruleName = a.MappedRuleName ?? "(未匹配)";

            // 判断是否为表格内容行：
            // 1. 原本就在表格里 (IsInsideTable)
            // 2. 或者规则名中包含表格相关关键词
            // 3. 或者位于附录区且内容为表格数据（数字+单位）
            bool isTableContent = a.IsInsideTable
                || ruleName.Contains("表格")
                || ruleName.Contains("表头")
                || (sectionLabel == "附录" && (a.Text.Contains("mg") || a.Text.Contains("μg") || a.Text.Contains("COD") || a.Text.Contains("NH") || a.Text.Contains("TP") || a.Text.Contains("TN")));

            // 只有当段落内容不为空时才合并（确保只合并确实的表格数据）
            if (isTableContent && !string.IsNullOrWhiteSpace(a.Text))
            {
                // A table-like paragraph is held back until a non-table paragraph, or the end of
                // the list, ends the run.
                tableCells.Add((a, preview, a.Text, sourceDesc, isUnmatched));
            }
            else
            {
                // 非表格内容：先刷新表格缓冲区（如果有积累）
                if (tableCells.Count > 0)
                {
                    var mergedPreview = GenerateMergedTablePreview(tableCells);
                    var first = tableCells[0];
                    // A merged row uses the first cell's analysis. Its section label is "附录"
                    // (appendix) if that cell was in an appendix, otherwise the label of the
                    // paragraph that ended the run.
                    MappingRows.Add(new MappingRowItem
                    {
                        Index = idx++,
                        TextPreview = mergedPreview,
                        FullText = $"[表格 {tableCells.Count} 个单元格]",
                        SectionContext = first.Analysis.SectionContext == PaperSectionContext.Appendix ? "附录" : sectionLabel,
                        MappedRuleName = "表格",
                        SourceDesc = "表格合并",
                        StructureHint = "表格合并",
                        IsUnmatched = first.IsUnmatched,
                        IsMergedCell = false,
                        MergedCount = tableCells.Count,
                        Analysis = first.Analysis
                    });
                    tableCells.Clear();
                }

                MappingRows.Add(new MappingRowItem
                {
                    Index = idx++,
                    TextPreview = preview,
                    FullText = a.Text,
                    SectionContext = sectionLabel,
                    MappedRuleName = ruleName,
                    SourceDesc = sourceDesc,
                    StructureHint = BuildStructureHint(a),
                    IsUnmatched = isUnmatched,
                    IsMergedCell = false,
                    MergedCount = 0,
                    Analysis = a
                });
            }
        }

        // 处理最后剩余的表格分组
        if (tableCells.Count > 0)
        {
            var mergedPreview = GenerateMergedTablePreview(tableCells);
            var first = tableCells[0];
            // A run still open at the end is written out, labelled "正文" (body) unless its first
            // cell was in an appendix.
            MappingRows.Add(new MappingRowItem
            {
                Index = idx++,
                TextPreview = mergedPreview,
                FullText = $"[表格 {tableCells.Count} 个单元格]",
                SectionContext = first.Analysis.SectionContext == PaperSectionContext.Appendix ? "附录" : "正文",
                MappedRuleName = "表格",
                SourceDesc = "表格合并",
                StructureHint = "表格合并",
                IsUnmatched = first.IsUnmatched,
                IsMergedCell = false,
                MergedCount = tableCells.Count,
                Analysis = first.Analysis
            });
        }

        MappingStatLabel.Text = $"论文分析：共 {idx - 1} 个条目 | 已识别 {identifiedCount} | 未识别 {unmatchedCount}";
        MappingPlaceholder.Visibility = Visibility.Collapsed;
        MappingPanel.Visibility = Visibility.Visible;

        // The tree and the compatibility statistics both read `_cachedAnalyses`, which was set at
        // the top of this method.
        BuildTocTreeView();
        RefreshMappingCompatibility();
    }

    /// <summary>
    /// 生成合并后的表格预览（显示前 3 个单元格内容及单元格总数）
    /// </summary>
    private string GenerateMergedTablePreview(
        List<(EnhancedParagraphAnalysis Analysis, string Preview, string FullText, string Source, bool IsUnmatched)> cells)
    {
        // Five cells give "a | b | c | … 共5个" (five in all). Two cells give "a | b (共2个)". One
        // cell gives just its own preview.
        if (cells.Count == 0) return "(空)";
        if (cells.Count == 1) return cells[0].Preview;

        // 显示前3个单元格的内容
        var previews = cells.Take(3).Select(c => c.Preview).ToList();
        var combined = string.Join(" | ", previews);
        if (cells.Count > 3)
            combined += $" | … 共{cells.Count}个";
        else
            combined += $" (共{cells.Count}个)";
        return combined;
    }

    /// <summary>点击行内编辑按钮 → 编辑映射规则</summary>
    private void EditRule_Click(object sender, RoutedEventArgs e)
    {
        // The row's own edit button finds its row through `DataContext`.
        if (sender is Button btn && btn.DataContext is MappingRowItem item)
        {
            ShowEditRuleDialog(item);
        }
    }

    private void MappingGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (MappingGrid.SelectedItem is not MappingRowItem item) return;
        ShowEditRuleDialog(item);
    }

    private void UpdateMappingStats()
    {
        // Counted per row, so a merged table row counts once. A row without a rule name counts as
        // unidentified.
        int identified = MappingRows.Count(r => !r.IsUnmatched && !string.IsNullOrWhiteSpace(r.MappedRuleName));
        int unmatched = MappingRows.Count(r => r.IsUnmatched || string.IsNullOrWhiteSpace(r.MappedRuleName));
        MappingStatLabel.Text = $"论文分析：共 {MappingRows.Count} 个条目 | 已识别 {identified} | 未识别 {unmatched}";
        RefreshMappingCompatibility();
    }

    private void BulkEditMapping_Click(object sender, RoutedEventArgs e)
    {
        var selected = MappingGrid.SelectedItems.OfType<MappingRowItem>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("请先在映射列表中选中一个或多个段落（可用 Ctrl/Shift/框选多选），再点击'批量修改样式'。",
                "批量修改样式", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The rule list is built from the first selected row's section.
        var availableRules = GetAvailableRules(selected[0].SectionContext);
        var chosen = ShowStylePickerDialog(availableRules, selected.Count);
        if (string.IsNullOrEmpty(chosen))
            return;

        // The chosen display name is mapped back to a style key, ignoring case. When no key is
        // found only the display name is changed.
        var styleKey = StyleKeys.AllEntries.FirstOrDefault(s => string.Equals(s.Item2, chosen, StringComparison.OrdinalIgnoreCase)).Item1;
        if (string.IsNullOrEmpty(styleKey))
            styleKey = null;

        foreach (var row in selected)
        {
            ApplyStyleToMappingRow(row, chosen, styleKey);
            // Removing and reinserting each row at the same index makes the grid draw it again
            // with the new rule.
            var index = MappingRows.IndexOf(row);
            if (index >= 0)
            {
                MappingRows.RemoveAt(index);
                MappingRows.Insert(index, row);
            }
        }

        BuildTocTreeView();
        UpdateMappingStats();
        SetStatus($"已批量修改 {selected.Count} 个段落的样式为「{chosen}」");
    }

    private static void ApplyStyleToMappingRow(MappingRowItem row, string displayName, string? styleKey)
    {
        row.MappedRuleName = displayName;
        // The key is only replaced when one was found, so a name without a key leaves the previous
        // `MappedStyleKey` in place for the tree and the compatibility check.
        if (row.Analysis != null)
        {
            row.Analysis.MappedRuleName = displayName;
            if (!string.IsNullOrEmpty(styleKey))
                row.Analysis.MappedStyleKey = styleKey;
        }
    }

    private string? ShowStylePickerDialog(List<string> rules, int count)
    {
        // Modal picker. It returns the chosen name only when OK is pressed with a selection;
        // cancelling or closing returns null.
        string? result = null;
        var dialog = new Window
        {
            Title = $"批量修改样式（{count} 条）",
            Width = 420,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(255, 255, 255))
        };

        var outerPanel = new StackPanel { Margin = new Thickness(16) };
        outerPanel.Children.Add(new TextBlock
        {
            Text = $"将把这 {count} 个段落的样式统一改为：",
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        var combo = new ComboBox
        {
            ItemsSource = rules,
            Height = 28,
            Margin = new Thickness(0, 0, 0, 16)
        };
        outerPanel.Children.Add(combo);

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var okBtn = new Button
        {
            Content = "确定",
            Width = 80,
            Height = 30,
            Background = new SolidColorBrush(Color.FromRgb(91, 91, 237)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 0)
        };
        okBtn.Click += (s, args) =>
        {
            var selected = combo.SelectedItem as string;
            // OK without a selection shows a warning and keeps the dialog open.
            if (!string.IsNullOrWhiteSpace(selected))
            {
                result = selected;
                dialog.DialogResult = true;
                dialog.Close();
            }
            else
            {
                MessageBox.Show("请选择要批量设置的样式。", "批量修改样式", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };

        var cancelBtn = new Button
        {
            Content = "取消",
            Width = 80,
            Height = 30,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(204, 204, 204))
        };
        cancelBtn.Click += (s, args) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };

        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);
        outerPanel.Children.Add(btnPanel);
        dialog.Content = outerPanel;

        dialog.ShowDialog();
        return result;
    }

    private void ShowEditRuleDialog(MappingRowItem item)
    {
        var availableRules = GetAvailableRules(item.SectionContext);
        var dialog = new Window
        {
            Title = "修改匹配规则",
            Width = 400,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(255, 255, 255))
        };

        var outerPanel = new StackPanel { Margin = new Thickness(16) };
        outerPanel.Children.Add(new TextBlock { Text = "段落内容：", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        outerPanel.Children.Add(new TextBox { Text = item.FullText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 60, Margin = new Thickness(0, 0, 0, 12), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        outerPanel.Children.Add(new TextBlock { Text = "当前区块: " + item.SectionContext, Margin = new Thickness(0, 0, 0, 4) });
        outerPanel.Children.Add(new TextBlock { Text = "当前规则: " + item.MappedRuleName, Margin = new Thickness(0, 0, 0, 12) });
        outerPanel.Children.Add(new TextBlock { Text = "选择新规则：", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });

        // The combo box starts on the current rule, so pressing OK without changing it just closes
        // the dialog.
        var combo = new ComboBox
        {
            ItemsSource = availableRules,
            SelectedItem = item.MappedRuleName,
            Height = 28,
            Margin = new Thickness(0, 0, 0, 16)
        };
        outerPanel.Children.Add(combo);

        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        var okBtn = new Button
        {
            Content = "确定",
            Width = 80,
            Height = 30,
            Background = new SolidColorBrush(Color.FromRgb(91, 91, 237)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 0)
        };
        okBtn.Click += (s, args) =>
        {
            var selected = combo.SelectedItem as string;
            if (selected != null && selected != item.MappedRuleName)
            {
                item.MappedRuleName = selected;
                if (item.Analysis != null)
                {
                    item.Analysis.MappedRuleName = selected;
                    var styleKey = FindStyleKeyByDisplayName(selected);
                    if (!string.IsNullOrEmpty(styleKey))
                        item.Analysis.MappedStyleKey = styleKey;
                }
                // As in the bulk edit, the row is removed and reinserted so the grid shows the new
                // rule, and the tree and statistics are rebuilt.
                var idx = MappingRows.IndexOf(item);
                if (idx >= 0) { MappingRows.RemoveAt(idx); MappingRows.Insert(idx, item); }
                BuildTocTreeView();
                UpdateMappingStats();
            }
            dialog.DialogResult = true;
            dialog.Close();
        };

        var cancelBtn = new Button { Content = "取消", Width = 80, Height = 30, BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(204, 204, 204)) };
        cancelBtn.Click += (s, args) => { dialog.DialogResult = false; dialog.Close(); };

        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);
        outerPanel.Children.Add(btnPanel);
        dialog.Content = outerPanel;

        dialog.ShowDialog();
    }

    private List<string> GetAvailableRules(string sectionContext)
    {
        // The list is the same for every section: all display names from `StyleKeys.AllEntries`,
        // with duplicates removed.
        return StyleKeys.AllEntries
            .Select(e => e.Item2)
            .Distinct()
            .ToList();
    }
    
    private string? FindStyleKeyByDisplayName(string displayName)
    {
        // Matched by display name, ignoring case. Returns null when no entry matches or the
        // matching key is empty.
        var entry = StyleKeys.AllEntries.FirstOrDefault(e => 
            string.Equals(e.Item2, displayName, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrEmpty(entry.Item1) ? null : entry.Item1;
    }

    /// <summary>
    /// 生成结构识别提示（段落类型标记：表格/图片/公式/目录等）。
    /// </summary>
    private static string BuildStructureHint(EnhancedParagraphAnalysis analysis)
    {
        // Tags appear in a fixed order. For example, a table paragraph containing a picture gives
        // "表格 / 图片" (table / picture), and a paragraph with no tags gives "—".
        var tags = new List<string>();
        if (analysis.IsInsideTable) tags.Add("表格");
        if (analysis.HasDrawing) tags.Add("图片");
        if (analysis.HasMath) tags.Add("公式");
        if (analysis.IsTocEntry) tags.Add("目录");
        if (analysis.IsImageOnly) tags.Add("纯图片");
        if (analysis.IsMathOnly) tags.Add("纯公式");
        if (!string.IsNullOrWhiteSpace(analysis.WordStyleHint)) tags.Add(analysis.WordStyleHint);
        return tags.Count > 0 ? string.Join(" / ", tags) : "—";
    }

    private string GenerateTextPreview(string text, string sectionContext)
    {
        if (string.IsNullOrEmpty(text)) return "(空)";

        // 表格标题行：以"表"开头，检查是否包含典型的表格标题特征
        if (text.StartsWith("表"))
        {
            // 表格标题/编号模式：表1-1、表1-2、表2.3 等
            if (text.Contains("-") || (text.Contains("表") && text.Length < 60))
            {
                // 确保是真正的表格标题，而非正文段落引用
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^表\d+[--]\d*\s"))
                    return text;
            }
        }

        // 附录行：通常是表格内容，显示前20个字符
        if (sectionContext == "Appendix" || text.Contains("表") || 
            text.Contains("mg/L") || text.Contains("mg") || 
            text.Contains("μg"))
        {
            // For texts longer than 25 characters that contain a table marker or a unit: a "表"
            // caption is cut after its first word, and anything else is cut to 20 characters plus
            // "…".
            if (text.Length > 25)
            {
                // 如果以表标题开头，显示完整标题
                if (text.StartsWith("表"))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(text, @"^[表图][^\s]+");
                    if (match.Success)
                        return match.Value + "…";
                }
                return text.Substring(0, 20) + "…";
            }
        }

        // 表格数据行（纯数字开头）
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+"))
        {
            // Text starting with a digit is kept up to 30 characters; a longer one is cut to 25
            // characters plus "…".
            if (text.Length <= 30) return text;
            return text.Substring(0, 25) + "…";
        }

        // 正文标题
        if (text.Length > 50)
            return text.Substring(0, 45) + "…";

        return text;
    }

    /// <summary>
    /// 基于分析结果构建左侧目录树
    /// </summary>
    private void BuildTocTreeView()
    {
        // The tree is rebuilt from the cached analyses each time, so style changes made in the
        // mapping grid appear in it.
        TocTreeView.Items.Clear();

        if (_cachedAnalyses == null || _cachedAnalyses.Count == 0)
            return;

        var headings = new List<(EnhancedParagraphAnalysis Analysis, int Level, string Text)>();

        foreach (var a in _cachedAnalyses)
        {
            var txt = a.Text.Trim();
            if (string.IsNullOrEmpty(txt)) continue;

            // Levels come from the mapped style key. Reference, abstract, acknowledgment and
            // appendix titles count as level 1, and unmapped keys are left out of the tree.
            int? level = a.MappedStyleKey switch
            {
                "heading1" or "ref_title" or "abstract_title_cn" or "abstract_title_en" or "acknowledgment_title" or "appendix_title" => 1,
                "heading2" => 2,
                "heading3" => 3,
                "heading4" => 4,
                "heading5" => 5,
                _ => null
            };

            if (level.HasValue)
            {
                headings.Add((a, level.Value, txt));
            }
        }

        // 构建树形结构（按层级嵌套）
        TreeViewItem? currentLevel1 = null;
        TreeViewItem? currentLevel2 = null;
        TreeViewItem? currentLevel3 = null;
        TreeViewItem? currentLevel4 = null;
        int prevLevel = 0;

        // Each heading is nested under the latest heading one level up. A level 3, 4 or 5 heading
        // is added only if the previous heading was at least one level above it; otherwise it is
        // dropped. For example, heading1 followed directly by heading3 leaves the heading3 out.
        foreach (var (analysis, level, text) in headings)
        {
            var treeItem = new TreeViewItem
            {
                Header = text,
                Tag = analysis.ParagraphIndex,
                FontSize = level switch { 1 => 13, 2 => 12, _ => 11 },
                FontWeight = level <= 2 ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness((level - 1) * 16, 2, 0, 2)
            };

            if (level == 1)
            {
                TocTreeView.Items.Add(treeItem);
                // A level-1 item is also stored as the current level-2 parent. Because `prevLevel`
                // is 1 at that point, a level-3 heading right after it is still dropped.
                currentLevel2 = treeItem;
                currentLevel1 = treeItem;
                prevLevel = 1;
            }
            else if (level == 2 && currentLevel1 != null)
            {
                currentLevel1.Items.Add(treeItem);
                currentLevel2 = treeItem;
                prevLevel = 2;
            }
            else if (level == 3 && currentLevel2 != null && prevLevel >= 2)
            {
                currentLevel2.Items.Add(treeItem);
                currentLevel3 = treeItem;
                prevLevel = 3;
            }
            else if (level == 4 && currentLevel3 != null && prevLevel >= 3)
            {
                currentLevel3.Items.Add(treeItem);
                currentLevel4 = treeItem;
                prevLevel = 4;
            }
            else if (level == 5 && currentLevel4 != null && prevLevel >= 4)
            {
                currentLevel4.Items.Add(treeItem);
                prevLevel = 5;
            }
        }

        // 展开所有节点
        foreach (TreeViewItem item in TocTreeView.Items)
        {
            // Only top-level items are expanded.
            item.IsExpanded = true;
        }
    }

    /// <summary>
    /// 选中目录节点：跳转并高亮映射表格。
    /// </summary>
    private void TocTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TreeViewItem selectedItem)
        {
            if (selectedItem.Tag is int paragraphIndex)
            {
                // 在映射表格中找到对应段落并滚动到该行
                foreach (var row in MappingRows)
                {
                    // Selects the first row whose analysis has this paragraph index. A merged
                    // table row carries its first cell's analysis, so it matches that cell's
                    // index.
                    if (row.Analysis?.ParagraphIndex == paragraphIndex)
                    {
                        MappingGrid.SelectedItem = row;
                        MappingGrid.ScrollIntoView(row);

                        // 高亮显示该行
                        row.IsHighlighted = true;
                        // The highlight is cleared at background priority, so it only flashes
                        // briefly after the grid has scrolled.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            row.IsHighlighted = false;
                        }), System.Windows.Threading.DispatcherPriority.Background);

                        break;
                    }
                }
            }
        }
    }
}
