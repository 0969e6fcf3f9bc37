/*
 * Lets the user pick or save a five-level heading numbering scheme, load a .docx, review and edit
 * its detected headings in a grid, and export a renumbered copy. Scheme state lives in
 * _schemeOptions, which ReloadSchemes rebuilds from NumberingSchemeStore (built-in schemes, custom
 * presets and the last-used record); choosing an option pushes its templates into the five
 * template boxes. Loading a document runs LoadHeadings, then BuildPreview, then RefreshGrid, and
 * later template or level edits run BuildPreview again over _headings. Export copies the grid rows
 * and hands them to ApplyItems, and template edits, regeneration and export all store the current
 * boxes as the last-used scheme.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;
using Microsoft.Win32;
using static AcademicPaperAssistant.Services.PaperBatchNumberingTool;

namespace AcademicPaperAssistant.Pages;

/// <summary>
/// 批量重新编号工具页面
/// </summary>
public partial class NumberingToolPage : UserControl
{
    /// <summary>
    /// Name of the temporary scheme that holds unsaved template edits; it is compared with ordinal
    /// equality, shown with an empty name box, and refused by both save-name display and delete.
    /// </summary>
    private const string CurrentSchemeName = "自定义（最近修改）";

    public sealed class LevelOption
    {
        public int Value { get; set; }
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// One dropdown entry; Templates holds one template string per heading level, copied with
    /// ToArray from the store's data.
    /// </summary>
    private sealed class SchemeOption
    {
        public string Name { get; set; } = "";
        public string[] Templates { get; set; } = Array.Empty<string>();
        /// <summary>是否为内置方案（内置方案不可覆盖、不可删除）。</summary>
        public bool IsBuiltin { get; set; }
    }

    /// <summary>
    /// Level choices for the grid's level column; the values 1 to 5 match the five template boxes
    /// and the clamp in HeadingGrid_CellEditEnding.
    /// </summary>
    public static IReadOnlyList<LevelOption> LevelOptions { get; } = new[]
    {
        new LevelOption { Value = 1, Label = "标题1 · 章" },
        new LevelOption { Value = 2, Label = "标题2 · 节" },
        new LevelOption { Value = 3, Label = "标题3 · 小节" },
        new LevelOption { Value = 4, Label = "标题4 · 条/款" },
        new LevelOption { Value = 5, Label = "标题5 · 项" },
    };

    private readonly ObservableCollection<HeadingItem> _headings = new();
    private readonly ObservableCollection<SchemeOption> _schemeOptions = new();
    private string _docPath = "";
    /// <summary>
    /// Raised only while Select assigns SchemeBox.SelectedItem, so SchemeBox_SelectionChanged
    /// ignores that programmatic change and does not apply its own name-box rule over the restored
    /// name.
    /// </summary>
    private bool _suppressSchemeChange;

    public NumberingToolPage()
    {
        InitializeComponent();
        HeadingGrid.ItemsSource = _headings;
        SchemeBox.ItemsSource = _schemeOptions;
        // Runs after both ItemsSource bindings so Select can set SelectedItem to an item of the
        // bound collection.
        ReloadSchemes();
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e)
    {
        WindowManager.GoBack(this);
    }

    // ===================================================================
    // 编写方案库（下拉 + 保存/删除 + 启动恢复最近一次修改）
    // ===================================================================

    /// <summary>重新加载下拉项：内置方案 + 自定义方案 + 「最近修改」方案。</summary>
    private void ReloadSchemes()
    {
        // Read before the list is cleared; lastName and lastTemplates decide which option ends up
        // selected.
        NumberingSchemeStore.LoadLastUsed(out var lastName, out var lastTemplates);

        _schemeOptions.Clear();
        foreach (var builtin in NumberingSchemeStore.BuiltinSchemes)
        {
            _schemeOptions.Add(new SchemeOption { Name = builtin.Name, Templates = builtin.Templates.ToArray(), IsBuiltin = true });
        }

        // Custom presets whose name equals a built-in name, ignoring case, are skipped so a
        // built-in scheme can never be shadowed in the list.
        var builtinNames = NumberingSchemeStore.BuiltinSchemes.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in NumberingSchemeStore.LoadCustomPresets())
        {
            if (builtinNames.Contains(preset.Name))
            {
                continue;
            }
            _schemeOptions.Add(new SchemeOption { Name = preset.Name, Templates = preset.Templates.ToArray(), IsBuiltin = false });
        }

        // 上次使用的方案仍存在且模板未改动：直接选中并显示其名称
        var last = _schemeOptions.FirstOrDefault(o => string.Equals(o.Name, lastName, StringComparison.OrdinalIgnoreCase));
        // A name match alone is not enough: if last-used is "A" but its templates were edited
        // after saving, the templates differ and control falls through to the temporary scheme so
        // the edits are still shown.
        if (last is not null && last.Templates.SequenceEqual(lastTemplates))
        {
            Select(last, last.Name);
            return;
        }

        // 否则以「最近修改」临时方案承载上次落盘的模板，避免用户一打开就丢失自己的修改
        var fallback = _schemeOptions.FirstOrDefault(o => !o.IsBuiltin && o.Name == CurrentSchemeName)
            ?? new SchemeOption { Name = CurrentSchemeName, Templates = lastTemplates.ToArray(), IsBuiltin = false };
        // A custom preset already named CurrentSchemeName is reused with its stored templates;
        // otherwise a new option carrying lastTemplates is appended.
        if (!_schemeOptions.Contains(fallback))
        {
            _schemeOptions.Add(fallback);
        }
        // Empty name so the temporary scheme's label is never mistaken for a saved name.
        Select(fallback, "");
    }

    /// <summary>选中下拉项并把方案名文本框恢复到显示名。</summary>
    private void Select(SchemeOption option, string restoreName)
    {
        // The flag must wrap the assignment, because SelectionChanged fires synchronously inside
        // it.
        _suppressSchemeChange = true;
        SchemeBox.SelectedItem = option;
        _suppressSchemeChange = false;
        SchemeNameBox.Text = restoreName;
        // Templates are applied here directly since the suppressed handler did not do it.
        ApplyTemplates(option.Templates);
    }

    private void SchemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSchemeChange)
        {
            return;
        }
        if (SchemeBox.SelectedItem is not SchemeOption option)
        {
            return;
        }

        // 「当前修改」显示为空，避免用户误以为名字已生效
        SchemeNameBox.Text = option.IsBuiltin || option.Name == CurrentSchemeName ? "" : option.Name;
        ApplyTemplates(option.Templates);
    }

    private void ApplyTemplates(IReadOnlyList<string> templates)
    {
        // Fewer than five entries leaves the boxes untouched; entries past the fifth are ignored.
        if (templates == null || templates.Count < 5)
        {
            return;
        }
        Tmpl1.Text = templates[0];
        Tmpl2.Text = templates[1];
        Tmpl3.Text = templates[2];
        Tmpl4.Text = templates[3];
        Tmpl5.Text = templates[4];
    }

    private void SaveScheme_Click(object sender, RoutedEventArgs e)
    {
        var templates = CurrentTemplates();
        var requested = SchemeNameBox.Text.Trim();

        // The name is trimmed first, so a name of only spaces also counts as empty.
        if (requested.Length == 0)
        {
            MessageBox.Show("请先在「方案名」中输入方案名称。",
                "保存方案", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (NumberingSchemeStore.IsBuiltin(requested))
        {
            MessageBox.Show($"「{requested}」为内置方案，不能覆盖，请换一个名称。",
                "保存方案", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Saving the preset and the last-used record with the same name and templates lets
        // ReloadSchemes find an exact match and select it with its name shown.
        NumberingSchemeStore.SavePreset(requested, templates);
        NumberingSchemeStore.SaveLastUsed(requested, templates);
        ReloadSchemes();

        MessageBox.Show($"方案「{requested}」已保存，下次打开会自动加载。",
            "保存方案", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void DeleteScheme_Click(object sender, RoutedEventArgs e)
    {
        if (SchemeBox.SelectedItem is not SchemeOption option)
        {
            return;
        }

        if (option.IsBuiltin)
        {
            MessageBox.Show("内置方案不能删除。", "删除方案", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The temporary option is rebuilt by ReloadSchemes from the last-used record, so deleting
        // it is refused.
        if (option.Name == CurrentSchemeName)
        {
            MessageBox.Show($"「{CurrentSchemeName}」是临时方案，无需删除，切换其他方案即可。",
                            "删除方案", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"确认删除方案「{option.Name}」？", "删除方案",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        NumberingSchemeStore.DeletePreset(option.Name);
        // The list is rebuilt and the selection chosen again from the last-used record.
        ReloadSchemes();
    }

    private void Template_LostFocus(object sender, RoutedEventArgs e)
    {
        // Persists each time focus leaves a template box, so edits survive a restart even without
        // saving a scheme.
        SaveLastUsedNow();
    }

    /// <summary>把当前 5 条模板持久化为「最近修改」，下次启动一键恢复。</summary>
    private void SaveLastUsedNow()
    {
        var templates = CurrentTemplates();
        string name;
        // The selected scheme's name is recorded only while the boxes still equal its templates;
        // any edit records CurrentSchemeName, which ReloadSchemes later turns into the temporary
        // option.
        if (SchemeBox.SelectedItem is SchemeOption selected && selected.Templates.SequenceEqual(templates))
        {
            name = selected.Name;
        }
        else
        {
            name = CurrentSchemeName;
        }
        NumberingSchemeStore.SaveLastUsed(name, templates);
    }

    /// <summary>
    /// Array order is level 1 to level 5, the same order ApplyTemplates writes.
    /// </summary>
    private string[] CurrentTemplates() =>
        new[] { Tmpl1.Text, Tmpl2.Text, Tmpl3.Text, Tmpl4.Text, Tmpl5.Text };

    // ===================================================================
    // 文档载入 + 标题表
    // ===================================================================

    private void LoadDoc_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要重新编号的 Word 文档",
            Filter = "Word 文档 (*.docx)|*.docx",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The path is kept even when no headings are found, so Export can still pass its file
        // check.
        _docPath = dialog.FileName;
        DocNameText.Text = Path.GetFileName(_docPath);

        var items = LoadHeadings(_docPath);
        // Zero headings clears any grid left from an earlier document.
        if (items.Count == 0)
        {
            _headings.Clear();
            HeadingCountText.Text = "未识别到标题（Heading1~5 样式）";
            MessageBox.Show(
                "未识别到标题。请确认文档标题使用了 Word 的 Heading1~5（标题1~5）样式。",
                "批量重新编号", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The preview is computed on the parsed items before RefreshGrid copies them, so the
        // copies already carry NewPrefix.
        BuildPreview(items, CurrentTemplates());
        RefreshGrid(items);
    }

    private void Regen_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently when no document is loaded or the file has since disappeared.
        if (string.IsNullOrEmpty(_docPath) || !File.Exists(_docPath))
        {
            return;
        }
        if (_headings.Count == 0)
        {
            MessageBox.Show("请先导入文档并解析标题。", "批量重新编号",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        RebuildPreviewFromTemplates();
        SaveLastUsedNow();
    }

    private void RebuildPreviewFromTemplates()
    {
        var templates = CurrentTemplates();
        // Passes the bound collection itself rather than a copy.
        BuildPreview(_headings, templates);
    }

    private void HeadingGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
        {
            return;
        }

        // Only the level column is handled, found by its header text containing "标题层级".
        if (e.Column?.Header?.ToString()?.Contains("标题层级", StringComparison.Ordinal) != true)
        {
            return;
        }

        if (e.Row.Item is HeadingItem item)
        {
            // Out-of-range levels are clamped, e.g. 7 becomes 5 and 0 becomes 1.
            if (item.Level < 1 || item.Level > 5)
            {
                item.Level = Math.Clamp(item.Level, 1, 5);
            }
        }

        // Queued on the dispatcher so the rebuild runs after the cell edit has finished
        // committing.
        Dispatcher.BeginInvoke(new Action(RebuildPreviewFromTemplates));
    }

    /// <summary>
    /// Each row is a new HeadingItem, so grid rows are separate objects from the parsed list.
    /// </summary>
    private void RefreshGrid(List<HeadingItem> items)
    {
        _headings.Clear();
        foreach (var item in items)
        {
            _headings.Add(new HeadingItem
            {
                Index = item.Index,
                Level = item.Level,
                CurrentText = item.CurrentText,
                NewPrefix = item.NewPrefix,
                Skip = item.Skip,
                ContextBefore = item.ContextBefore,
                ContextAfter = item.ContextAfter,
            });
        }

        HeadingCountText.Text = $"识别标题 {_headings.Count} 个";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_docPath) || !File.Exists(_docPath))
        {
            MessageBox.Show("请先导入 Word 文档。", "批量重新编号",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_headings.Count == 0)
        {
            MessageBox.Show("未解析到标题，无法导出。", "批量重新编号",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "保存编号后的文档",
            Filter = "Word 文档 (*.docx)|*.docx",
            FileName = Path.GetFileNameWithoutExtension(_docPath) + "_numbered.docx",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Copies index, level, text, prefix and skip flag of each row into a fresh list for
            // ApplyItems.
            var items = new List<HeadingItem>();
            foreach (var item in _headings)
            {
                items.Add(new HeadingItem
                {
                    Index = item.Index,
                    Level = item.Level,
                    CurrentText = item.CurrentText,
                    NewPrefix = item.NewPrefix,
                    Skip = item.Skip,
                });
            }

            // applied is reported against the total row count, e.g. 12/14 when two headings were
            // not renumbered.
            var applied = ApplyItems(_docPath, dialog.FileName, items);

            SaveLastUsedNow();

            MessageBox.Show(
                $"完成：已按清单重排 {applied}/{items.Count} 个标题。\n保存位置:\n{dialog.FileName}",
                "批量重新编号", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from ApplyItems or saving is shown to the user instead of propagating.
            MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
