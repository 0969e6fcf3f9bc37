/*
 * Lets the user build a table style by picking colors from a fixed palette for the header, borders
 * and odd and even rows, and by choosing a border mode and header bolding. The chosen style is
 * returned through Result when OK is clicked. Work waits for Loaded: any initial style is first
 * copied into the color fields and the controls, and the pickers are then built from those fields
 * so that they highlight that style's colors. Each picker writes its choice back into its field
 * and repaints its preview, and OK_Click reads the fields and radio buttons to build the new
 * definition.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TableStyleDefinition = AcademicPaperAssistant.Services.Features.TableStyle;

namespace AcademicPaperAssistant
{
    public partial class TableStyleDialog : System.Windows.Window
    {
        /// <summary>
        /// Stays null unless OK_Click runs, so a caller can test it after the dialog closes to see
        /// whether a style was chosen.
        /// </summary>
        public TableStyleDefinition? Result { get; private set; }

        /// <summary>
        /// The leading empty entry is the no-fill swatch, drawn transparent with a cross. Every
        /// other entry is six hex digits without '#', which is the only form HexToColor turns into
        /// a real color. Each picker shows all entries in this order.
        /// </summary>
        private static readonly string[] ColorPalette = {
            "", "FFFFFF", "F9FAFB", "F3F4F6", "E5E7EB", "D1D5DB", "9CA3AF",
            "6B7280", "374151", "1F2937", "000000",
            "EFF6FF", "BFDBFE", "93C5FD", "2A6EBB", "1E3A5F",
            "064E3B", "059669", "D1FAE5",
            "6D28D9", "FDE68A", "D97706", "EA580C", "DC2626", "BE123C",
            "FEF2F2"
        };

        /// <summary>
        /// Current choices as palette hex strings, where empty means no color. Header text and
        /// border start as "000000" and the rest start empty. The pickers' callbacks, Reset_Click
        /// and OK_Click all share these fields.
        /// </summary>
        private string _headerBgColor = "";
        private string _headerFgColor = "000000";
        private string _borderColor = "000000";
        private string _oddRowColor = "";
        private string _oddRowFgColor = "";
        private string _evenRowColor = "";
        private string _evenRowFgColor = "";

        public TableStyleDialog(TableStyleDefinition? initial = null)
        {
            InitializeComponent();

            SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);

            // ApplyInitialStyle runs before the radio-button handlers are attached, so its
            // IsChecked assignments do not fire BorderTypeChanged. The explicit
            // UpdateBorderSectionVisibility call then sets the border section once. The pickers
            // are built after the fields are filled so their highlights match.
            Loaded += (_, __) =>
            {
                if (initial != null)
                    ApplyInitialStyle(initial);

                BuildAllPickers();
                RbNoBorder.Checked += BorderTypeChanged;
                RbFullBorder.Checked += BorderTypeChanged;
                RbThreeLine.Checked += BorderTypeChanged;
                UpdateBorderSectionVisibility();
            };
        }

        /// <summary>
        /// Rebuilds all seven pickers from the current field values. Each callback stores the
        /// clicked hex in its own field and repaints the matching preview. This runs on load and
        /// again after Reset_Click.
        /// </summary>
        private void BuildAllPickers()
        {
            BuildPicker(HeaderBgPicker, HeaderBgPreview, _headerBgColor, c => { _headerBgColor = c; UpdatePreview(HeaderBgPreview, c); });
            BuildPicker(HeaderFgPicker, HeaderFgPreview, _headerFgColor, c => { _headerFgColor = c; UpdatePreview(HeaderFgPreview, c); });
            BuildPicker(BorderColorPicker, BorderColorPreview, _borderColor, c => { _borderColor = c; UpdatePreview(BorderColorPreview, c); });
            BuildPicker(OddRowPicker, OddRowPreview, _oddRowColor, c => { _oddRowColor = c; UpdatePreview(OddRowPreview, c); });
            BuildPicker(OddRowFgPicker, OddRowFgPreview, _oddRowFgColor, c => { _oddRowFgColor = c; UpdatePreview(OddRowFgPreview, c); });
            BuildPicker(EvenRowPicker, EvenRowPreview, _evenRowColor, c => { _evenRowColor = c; UpdatePreview(EvenRowPreview, c); });
            BuildPicker(EvenRowFgPicker, EvenRowFgPreview, _evenRowFgColor, c => { _evenRowFgColor = c; UpdatePreview(EvenRowFgPreview, c); });
        }

        /// <summary>
        /// Clears the panel and adds one 22x22 swatch per palette entry, with the entry's hex kept
        /// in Tag. selectedBorder is captured by every swatch handler of this panel, so clicking a
        /// swatch removes the highlight from the previous one and only one stays highlighted per
        /// picker.
        /// </summary>
        private void BuildPicker(WrapPanel panel, Border preview, string selected, Action<string> onSelect)
        {
            panel.Children.Clear();
            Border? selectedBorder = null;

            foreach (var hex in ColorPalette)
            {
                var swatch = new Border
                {
                    Width = 22, Height = 22,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(3),
                    Background = string.IsNullOrEmpty(hex)
                        ? System.Windows.Media.Brushes.Transparent
                        : new SolidColorBrush(HexToColor(hex)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = hex
                };

                if (string.IsNullOrEmpty(hex))
                {
                    // "无填充"的交叉标记
                    swatch.Child = new System.Windows.Shapes.Line
                    {
                        X1 = 2, Y1 = 2, X2 = 18, Y2 = 18,
                        Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)),
                        StrokeThickness = 1.5
                    };
                }

                // This is an exact, case-sensitive match. A stored "ffffff" or a color outside the
                // palette highlights no swatch, although the preview still shows it.
                if (hex == selected)
                {
                    swatch.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5B, 0x5F, 0xED));
                    swatch.BorderThickness = new Thickness(2);
                    selectedBorder = swatch;
                }

                // Handles a click: the old highlight is reset to the thin grey border, the clicked
                // swatch gets the thick highlight, and its Tag hex is passed to the callback.
                swatch.MouseDown += (s, _) =>
                {
                    if (selectedBorder != null)
                    {
                        selectedBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
                        selectedBorder.BorderThickness = new Thickness(1);
                    }

                    var b = (Border)s!;
                    b.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5B, 0x5F, 0xED));
                    b.BorderThickness = new Thickness(2);
                    selectedBorder = b;

                    onSelect((string)b.Tag);
                };

                panel.Children.Add(swatch);
            }

            UpdatePreview(preview, selected);
        }

        private static void UpdatePreview(Border preview, string hex)
        {
            preview.Background = string.IsNullOrEmpty(hex)
                ? System.Windows.Media.Brushes.Transparent
                : new SolidColorBrush(HexToColor(hex));
        }

        /// <summary>
        /// Only strings that are six characters long after '#' is trimmed are parsed, two digits
        /// per channel, so "#2A6EBB" gives bytes 0x2A, 0x6E and 0xBB. Any other length, such as
        /// "FFF", falls back to white. Non-hex characters in a six-character string make
        /// Convert.ToByte throw.
        /// </summary>
        private static System.Windows.Media.Color HexToColor(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
                return System.Windows.Media.Color.FromRgb(
                    Convert.ToByte(hex.Substring(0, 2), 16),
                    Convert.ToByte(hex.Substring(2, 2), 16),
                    Convert.ToByte(hex.Substring(4, 2), 16));
            return System.Windows.Media.Colors.White;
        }

        private void BorderTypeChanged(object sender, RoutedEventArgs e) => UpdateBorderSectionVisibility();

        /// <summary>
        /// The border color only matters when there is a border, so the section is hidden while "no
        /// border" is checked.
        /// </summary>
        private void UpdateBorderSectionVisibility()
        {
            BorderColorSection.Visibility = RbNoBorder.IsChecked == true
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Null colors become empty, and empty header text or border colors fall back to "000000".
        /// For the border mode, three-line wins first. Otherwise a style with neither an outer
        /// border nor inner vertical lines counts as "no border", even if HasInnerHBorder is set,
        /// and anything else counts as a full border.
        /// </summary>
        private void ApplyInitialStyle(TableStyleDefinition style)
        {
            _headerBgColor = style.HeaderBgColor ?? "";
            _headerFgColor = string.IsNullOrEmpty(style.HeaderFgColor) ? "000000" : style.HeaderFgColor;
            _borderColor = string.IsNullOrEmpty(style.BorderColor) ? "000000" : style.BorderColor;
            _oddRowColor = style.OddRowBgColor ?? "";
            _oddRowFgColor = style.OddRowFgColor ?? "";
            _evenRowColor = style.EvenRowBgColor ?? "";
            _evenRowFgColor = style.EvenRowFgColor ?? "";
            HeaderBoldCb.IsChecked = style.HeaderBold;

            if (style.IsThreeLineTable)
                RbThreeLine.IsChecked = true;
            else if (!style.HasOuterBorder && !style.HasInnerVBorder)
                RbNoBorder.IsChecked = true;
            else
                RbFullBorder.IsChecked = true;
        }

        /// <summary>
        /// Loads a fixed preset. The fields alone do not repaint the swatches, so the pickers are
        /// rebuilt to move the highlights and previews.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _headerBgColor = "2A6EBB";
            _headerFgColor = "FFFFFF";
            _borderColor = "2A6EBB";
            _oddRowColor = "";
            _oddRowFgColor = "";
            _evenRowColor = "EFF6FF";
            _evenRowFgColor = "";
            HeaderBoldCb.IsChecked = true;
            RbFullBorder.IsChecked = true;

            BuildAllPickers();
            UpdateBorderSectionVisibility();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and leaves Result
            // untouched.
            DialogResult = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Maps the radio buttons to border flags. No border turns every border off. Three-line
            // keeps the outer and inner horizontal lines but drops the inner vertical ones. Full
            // border turns all of them on.
            bool threeLine = RbThreeLine.IsChecked == true;
            bool noBorder = RbNoBorder.IsChecked == true;

            // The palette's empty entry can be picked for the border, so an empty border color is
            // written out as "000000". The name and both border sizes are fixed values.
            Result = new TableStyleDefinition
            {
                Name = "自定义样式",
                HeaderBgColor = _headerBgColor,
                HeaderFgColor = _headerFgColor,
                HeaderBold = HeaderBoldCb.IsChecked == true,
                EvenRowBgColor = _evenRowColor,
                EvenRowFgColor = _evenRowFgColor,
                OddRowBgColor = _oddRowColor,
                OddRowFgColor = _oddRowFgColor,
                BorderColor = string.IsNullOrEmpty(_borderColor) ? "000000" : _borderColor,
                OuterBorderSize = 4,
                InnerBorderSize = 4,
                HasOuterBorder = !noBorder,
                HasInnerHBorder = !noBorder,
                HasInnerVBorder = !noBorder && !threeLine,
                IsThreeLineTable = threeLine
            };

            DialogResult = true;
        }
    }
}
