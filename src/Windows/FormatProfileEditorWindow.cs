/*
 * Edits a formatting profile file in a dialog window. The constructor loads the profile from the
 * given path and fills in null margin and part collections. It then binds three grids to
 * observable row collections, and LoadProfile copies the profile's values into text boxes, combo
 * boxes and rows. Save_Click reads the controls and rows back, rebuilds styles and the cover,
 * front and back parts, runs the contract validator, and writes the file only if validation
 * passes. Any parse, duplicate or validation failure shows a message box and leaves the window
 * open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AcademicPaperAssistant.Models.Formatting;
using AcademicPaperAssistant.Services.Formatting;

namespace AcademicPaperAssistant.Windows;

public partial class FormatProfileEditorWindow : Window
{
    /// <summary>
    /// Resolved once, so the path shown in SourceText and the path Save_Click writes to are the
    /// same absolute path.
    /// </summary>
    private readonly string _profilePath;
    private FormatProfile _profile;
    private readonly ObservableCollection<ProfileStyleRow> _styles = new();
    private readonly ObservableCollection<ProfileRegionRow> _regions = new();
    private readonly ObservableCollection<ProfilePartRow> _parts = new();

    public FormatProfileEditorWindow(string profilePath)
    {
        InitializeComponent();
        _profilePath = Path.GetFullPath(profilePath);
        _profile = FormatPlanService.LoadProfile(_profilePath);
        // Filling these in lets LoadProfile and Save_Click read margins and loop over the part
        // lists without null checks.
        _profile.Layout.MarginsMm ??= new FormatMarginsProfile();
        _profile.FrontParts ??= new List<FormatPartProfile>();
        _profile.BackParts ??= new List<FormatPartProfile>();
        SourceText.Text = "来源: " + _profilePath;
        StylesGrid.ItemsSource = _styles;
        RegionsGrid.ItemsSource = _regions;
        PartsGrid.ItemsSource = _parts;
        LoadProfile();
    }

    private void LoadProfile()
    {
        IdBox.Text = _profile.Id;
        NameBox.Text = _profile.Name;
        SelectCombo(KindBox, _profile.DocumentKind);
        SelectCombo(BackendBox, _profile.Backend);
        PageSizeBox.Text = _profile.Layout.PageSize ?? "";
        // An unset column count shows as 1, which matches the fallback ParseInt uses when the box
        // is left empty.
        ColumnsBox.Text = (_profile.Layout.Columns ?? 1).ToString(CultureInfo.InvariantCulture);
        MarginTopBox.Text = Fmt(_profile.Layout.MarginsMm.Top);
        MarginBottomBox.Text = Fmt(_profile.Layout.MarginsMm.Bottom);
        MarginLeftBox.Text = Fmt(_profile.Layout.MarginsMm.Left);
        MarginRightBox.Text = Fmt(_profile.Layout.MarginsMm.Right);
        ColumnGapBox.Text = Fmt(_profile.Layout.ColumnGapMm);
        HeaderDistanceBox.Text = Fmt(_profile.Layout.HeaderDistanceMm);
        FooterDistanceBox.Text = Fmt(_profile.Layout.FooterDistanceMm);
        // Shown read-only, one "key: value" line per capability, sorted by key.
        CapabilitiesText.Text = string.Join("\n", _profile.Capabilities.OrderBy(kv => kv.Key).Select(kv => kv.Key + ": " + kv.Value));
        _styles.Clear();
        // Sorting by role gives the grid a stable order. Each row copies every style field so
        // Save_Click can rebuild the style from the row alone.
        foreach (var (role, style) in _profile.Styles.OrderBy(kv => kv.Key))
        {
            _styles.Add(new ProfileStyleRow
            {
                Role = role,
                FontCn = style.FontCn,
                FontLatin = style.FontLatin,
                SizePt = style.SizePt,
                Bold = style.Bold,
                Alignment = style.Alignment,
                LineSpacingType = style.LineSpacingType,
                LineSpacingValue = style.LineSpacingValue,
                SpaceBeforePt = style.SpaceBeforePt,
                SpaceAfterPt = style.SpaceAfterPt,
                FirstLineIndentChars = style.FirstLineIndentChars,
                PageBreakBefore = style.PageBreakBefore
            });
        }
        _regions.Clear();
        // Regions are listed in their declared Order.
        foreach (var region in _profile.Regions.OrderBy(r => r.Order))
        {
            _regions.Add(new ProfileRegionRow
            {
                Role = region.Role,
                DisplayName = region.DisplayName,
                Required = region.Required,
                Order = region.Order,
                StartsNewPage = region.StartsNewPage
            });
        }
        _parts.Clear();
        // All parts go into one grid, tagged by role: the cover first, then front parts, then back
        // parts, each in stored order. Save_Click splits them again by this tag.
        if (_profile.Cover != null) _parts.Add(ProfilePartRow.From(_profile.Cover, "cover"));
        foreach (var part in _profile.FrontParts) _parts.Add(ProfilePartRow.From(part, "front"));
        foreach (var part in _profile.BackParts) _parts.Add(ProfilePartRow.From(part, "back"));
        // Unknowns are numbered from 1 and separated by blank lines.
        UnknownsText.Text = _profile.Unknowns.Count == 0
            ? "（无）"
            : string.Join("\n\n", _profile.Unknowns.Select((text, i) => $"{i + 1}. {text}"));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Values are written straight into _profile before validation. If a later step throws,
            // nothing is saved, but _profile keeps these edits for the next save attempt.
            _profile.Id = IdBox.Text.Trim();
            _profile.Name = NameBox.Text.Trim();
            _profile.DocumentKind = ComboText(KindBox, "custom");
            _profile.Backend = ComboText(BackendBox, "docx");
            _profile.Layout.PageSize = NullIfEmpty(PageSizeBox.Text);
            _profile.Layout.Columns = ParseInt(ColumnsBox.Text, 1, "栏数");
            _profile.Layout.ColumnGapMm = ParseDouble(ColumnGapBox.Text, "栏间距");
            _profile.Layout.MarginsMm.Top = ParseDouble(MarginTopBox.Text, "上边距");
            _profile.Layout.MarginsMm.Bottom = ParseDouble(MarginBottomBox.Text, "下边距");
            _profile.Layout.MarginsMm.Left = ParseDouble(MarginLeftBox.Text, "左边距");
            _profile.Layout.MarginsMm.Right = ParseDouble(MarginRightBox.Text, "右边距");
            _profile.Layout.HeaderDistanceMm = ParseDouble(HeaderDistanceBox.Text, "页眉距顶");
            _profile.Layout.FooterDistanceMm = ParseDouble(FooterDistanceBox.Text, "页脚距底");

            // Keys are case-insensitive, so two rows with roles such as "Body" and "body" make
            // ToDictionary throw. The catch below reports that as a save failure. Blank text cells
            // become null.
            _profile.Styles = _styles.ToDictionary(row => row.Role, row => new FormatStyleProfile
            {
                FontCn = NullIfEmpty(row.FontCn),
                FontLatin = NullIfEmpty(row.FontLatin),
                SizePt = row.SizePt,
                Bold = row.Bold,
                Alignment = NullIfEmpty(row.Alignment),
                LineSpacingType = NullIfEmpty(row.LineSpacingType),
                LineSpacingValue = row.LineSpacingValue,
                SpaceBeforePt = row.SpaceBeforePt,
                SpaceAfterPt = row.SpaceAfterPt,
                FirstLineIndentChars = row.FirstLineIndentChars,
                PageBreakBefore = row.PageBreakBefore
            }, StringComparer.OrdinalIgnoreCase);

            // Roles are compared case-insensitively. A row whose role is not cover, front or back
            // matches none of these filters and is left out of the saved profile.
            var coverRows = _parts.Where(p => p.Role.Equals("cover", StringComparison.OrdinalIgnoreCase)).ToList();
            if (coverRows.Count > 1) throw new InvalidOperationException("只能声明一个 cover 部件。");
            _profile.Cover = coverRows.Count == 0 ? null : coverRows[0].ToProfile();
            _profile.FrontParts = _parts.Where(p => p.Role.Equals("front", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.ToProfile()).ToList();
            _profile.BackParts = _parts.Where(p => p.Role.Equals("back", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.ToProfile()).ToList();
            // Parts with a blank Id are dropped after the split, so clearing a row's Id removes it
            // on save.
            _profile.FrontParts.RemoveAll(p => string.IsNullOrWhiteSpace(p.Id));
            _profile.BackParts.RemoveAll(p => string.IsNullOrWhiteSpace(p.Id));
            if (_profile.Cover != null && string.IsNullOrWhiteSpace(_profile.Cover.Id))
                _profile.Cover = null;

            // Validation runs on the fully rebuilt profile, and every error is reported, one per
            // line.
            var validation = FormatContractValidator.ValidateProfile(_profile);
            if (!validation.IsValid)
                throw new InvalidOperationException(string.Join("\n", validation.Errors));

            FormatPlanService.SaveProfile(_profile, _profilePath);
            // Setting DialogResult closes the dialog and tells the caller the file was written.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存 Profile 失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Matches item text case-insensitively. If no item matches, the first item is selected, so the
    /// combo is never left empty.
    /// </summary>
    private static void SelectCombo(ComboBox combo, string value)
    {
        foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
        combo.SelectedIndex = 0;
    }

    private static string ComboText(ComboBox combo, string fallback)
    {
        // The fallback is used when nothing is selected.
        return (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;
    }

    /// <summary>
    /// Whitespace-only text counts as unset. Other text is saved trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Keeps at most two decimals: 25.0 shows as "25" and 12.3456 as "12.35". Because Save_Click
    /// parses the box text, saving writes back the rounded value.
    /// </summary>
    private static string Fmt(double? value) => value?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Parsing uses the invariant culture with integer style, so "3" gives 3, while "3.0" or
    /// "three" throw with the field name in the message.
    /// </summary>
    private static int ParseInt(string? text, int fallback, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        throw new InvalidOperationException(field + " 不是有效整数: " + text);
    }

    /// <summary>
    /// An empty box means unset (null) rather than zero. With the invariant culture and no
    /// thousands flag, "2.5" parses but "2,5" throws.
    /// </summary>
    private static double? ParseDouble(string? text, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return n;
        throw new InvalidOperationException(field + " 不是有效数字: " + text);
    }

    private void AddPart_Click(object sender, RoutedEventArgs e)
    {
        // The first part added becomes the cover, with Id "cover". Once any cover row exists, new
        // rows are front parts with "front-" plus the first six hex characters of a new GUID, for
        // example "front-3f9a1c".
        var hasCover = _parts.Any(part => string.Equals(part.Role, "cover", StringComparison.OrdinalIgnoreCase));
        var nextRole = hasCover ? "front" : "cover";
        var row = new ProfilePartRow
        {
            Role = nextRole,
            Id = hasCover ? "front-" + Guid.NewGuid().ToString("N")[..6] : "cover",
            DisplayName = hasCover ? "前置件" : "封面",
            SourcePath = ""
        };
        _parts.Add(row);
        // The new row is selected and scrolled into view so it can be edited right away.
        PartsGrid.SelectedItem = row;
        PartsGrid.ScrollIntoView(row);
    }

    private void DeletePart_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing rows from _parts changes SelectedItems
        // while it is being enumerated.
        foreach (var row in PartsGrid.SelectedItems.OfType<ProfilePartRow>().ToList())
            _parts.Remove(row);
    }

    private void PickPartFile_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row it belongs to. Any other sender is ignored.
        if (sender is not Button { Tag: ProfilePartRow row }) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx",
            Title = "选择整页材料 DOCX"
        };
        // Cancelling the file dialog leaves the row unchanged.
        if (dialog.ShowDialog() != true) return;
        row.SourcePath = dialog.FileName;
        if (string.IsNullOrWhiteSpace(row.DisplayName))
            row.DisplayName = Path.GetFileNameWithoutExtension(dialog.FileName);
        // A file whose name contains "封面" turns the row into a cover part. If another cover row
        // already exists, Save_Click later rejects the pair.
        if (row.Role != "cover" && Path.GetFileName(dialog.FileName).Contains("封面", StringComparison.Ordinal))
            row.Role = "cover";
        // The generated Id uses the role after any switch above, for example "cover-1a2b3c".
        if (string.IsNullOrWhiteSpace(row.Id))
            row.Id = row.Role + "-" + Guid.NewGuid().ToString("N")[..6];
        if (row.Role == "cover")
        {
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = "cover";
            if (string.IsNullOrWhiteSpace(row.DisplayName)) row.DisplayName = "封面";
        }
    }

    /// <summary>
    /// Grid row for one style. The fields are nullable so that a blank cell means unset and is
    /// saved as null.
    /// </summary>
    public sealed class ProfileStyleRow
    {
        public string Role { get; set; } = "";
        public string? FontCn { get; set; }
        public string? FontLatin { get; set; }
        public double? SizePt { get; set; }
        public bool? Bold { get; set; }
        public string? Alignment { get; set; }
        public string? LineSpacingType { get; set; }
        public double? LineSpacingValue { get; set; }
        public double? SpaceBeforePt { get; set; }
        public double? SpaceAfterPt { get; set; }
        public double? FirstLineIndentChars { get; set; }
        public bool? PageBreakBefore { get; set; }
    }

    public sealed class ProfileRegionRow
    {
        public string Role { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool Required { get; set; }
        public int Order { get; set; }
        public bool StartsNewPage { get; set; }
    }

    /// <summary>
    /// Grid row for a part. It raises change notifications so that values set in code, as
    /// PickPartFile does, show up in the grid without a refresh.
    /// </summary>
    public sealed class ProfilePartRow : INotifyPropertyChanged
    {
        private string _role = "front";
        private string _id = "";
        private string _displayName = "";
        private string _sourcePath = "";
        /// <summary>
        /// A blank role is coerced to "front", and null for the other fields becomes "", so the
        /// row's properties are never null.
        /// </summary>
        public string Role { get => _role; set { _role = string.IsNullOrWhiteSpace(value) ? "front" : value; Notify(nameof(Role)); } }
        public string Id { get => _id; set { _id = value ?? ""; Notify(nameof(Id)); } }
        public string DisplayName { get => _displayName; set { _displayName = value ?? ""; Notify(nameof(DisplayName)); } }
        public string SourcePath { get => _sourcePath; set { _sourcePath = value ?? ""; Notify(nameof(SourcePath)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The role comes from the caller, which knows which list the part was read from, not from
        /// the part itself.
        /// </summary>
        public static ProfilePartRow From(FormatPartProfile part, string role)
            => new()
            {
                Role = role,
                Id = part.Id,
                DisplayName = part.DisplayName,
                SourcePath = part.SourcePath
            };

        /// <summary>
        /// Trims every field and lowercases the role, so "Front " is saved as "front". Baseline is
        /// set to false on every part produced here.
        /// </summary>
        public FormatPartProfile ToProfile()
            => new()
            {
                Id = Id?.Trim() ?? "",
                DisplayName = DisplayName?.Trim() ?? "",
                SourcePath = SourcePath?.Trim() ?? "",
                Role = Role?.Trim().ToLowerInvariant() ?? "front",
                Baseline = false
            };
    }
}
