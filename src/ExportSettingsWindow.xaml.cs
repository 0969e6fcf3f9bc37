/*
 * Edits the Markdown export settings. The constructor fills the controls from the stored settings
 * through Show. Save_Click reloads the stored settings, overwrites each field from the controls
 * and saves. Input that is blank or not a valid number keeps the stored value instead of failing.
 * Reset_Click only refills the controls with defaults, so nothing changes on disk until Save is
 * clicked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// Markdown 导出设置窗口：编辑并保存 ExportSettings，保存成功时 DialogResult 为 true。
    /// </summary>
    public partial class ExportSettingsWindow : Window
    {
        public ExportSettingsWindow()
        {
            InitializeComponent();
            // The caption helper is applied once the window's native handle exists.
            SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);
            Show(ExportSettings.Load());
        }

        private void Show(ExportSettings s)
        {
            BodyFontBox.Text = s.BodyFontName;
            BodySizeBox.Text = s.BodyFontSize.ToString();
            H1FontBox.Text = s.Heading1FontName;
            H1SizeBox.Text = s.Heading1FontSize.ToString();
            H1BoldCheck.IsChecked = s.Heading1Bold;
            H2FontBox.Text = s.Heading2FontName;
            H2SizeBox.Text = s.Heading2FontSize.ToString();
            H2BoldCheck.IsChecked = s.Heading2Bold;
            H3FontBox.Text = s.Heading3FontName;
            H3SizeBox.Text = s.Heading3FontSize.ToString();
            H3BoldCheck.IsChecked = s.Heading3Bold;
            TableFontBox.Text = s.TableFontName;
            TableSizeBox.Text = s.TableFontSize.ToString();
            TableHeaderBoldCheck.IsChecked = s.TableHeaderBold;
            // Combo boxes are matched by item Tag, not by displayed text.
            Select(TableStyleCombo, s.TableStyle);
            Select(LineSpacingCombo, s.LineSpacing);
            SpacingBeforeBox.Text = s.SpacingBefore.ToString();
            SpacingAfterBox.Text = s.SpacingAfter.ToString();
            FirstLineIndentCheck.IsChecked = s.FirstLineIndent;
            IndentCharsBox.Text = s.IndentCharacters.ToString();
            RemoveBlankLinesCheck.IsChecked = s.RemoveExtraBlankLines;
            VectorGraphicsCheck.IsChecked = s.PreferVectorGraphics;
        }

        private static void Select(ComboBox combo, string tag)
        {
            // A stored tag that matches no item selects the first item, and the next Save writes
            // that item's tag.
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag)
                                 ?? combo.Items[0];
        }

        private static string Tag(ComboBox combo) => (string)((ComboBoxItem)combo.SelectedItem).Tag;

        /// <summary>Text that does not parse keeps the value already loaded.</summary>
        private static double Num(TextBox box, double current) => double.TryParse(box.Text, out var v) && v >= 0 ? v : current;

        /// <summary>
        /// Whitespace-only input keeps the current font name; any other input is trimmed.
        /// </summary>
        private static string Font(TextBox box, string current) => string.IsNullOrWhiteSpace(box.Text) ? current : box.Text.Trim();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Loading first means any setting without a control in this window keeps its stored
            // value.
            var s = ExportSettings.Load();
            s.BodyFontName = Font(BodyFontBox, s.BodyFontName);
            s.BodyFontSize = Num(BodySizeBox, s.BodyFontSize);
            s.Heading1FontName = Font(H1FontBox, s.Heading1FontName);
            s.Heading1FontSize = Num(H1SizeBox, s.Heading1FontSize);
            s.Heading1Bold = H1BoldCheck.IsChecked == true;
            s.Heading2FontName = Font(H2FontBox, s.Heading2FontName);
            s.Heading2FontSize = Num(H2SizeBox, s.Heading2FontSize);
            s.Heading2Bold = H2BoldCheck.IsChecked == true;
            s.Heading3FontName = Font(H3FontBox, s.Heading3FontName);
            s.Heading3FontSize = Num(H3SizeBox, s.Heading3FontSize);
            s.Heading3Bold = H3BoldCheck.IsChecked == true;
            s.TableFontName = Font(TableFontBox, s.TableFontName);
            s.TableFontSize = Num(TableSizeBox, s.TableFontSize);
            s.TableHeaderBold = TableHeaderBoldCheck.IsChecked == true;
            s.TableStyle = Tag(TableStyleCombo);
            s.LineSpacing = Tag(LineSpacingCombo);
            s.SpacingBefore = Num(SpacingBeforeBox, s.SpacingBefore);
            s.SpacingAfter = Num(SpacingAfterBox, s.SpacingAfter);
            s.FirstLineIndent = FirstLineIndentCheck.IsChecked == true;
            // The parsed number is truncated toward zero, so "2.7" gives 2 characters.
            s.IndentCharacters = (int)Num(IndentCharsBox, s.IndentCharacters);
            s.RemoveExtraBlankLines = RemoveBlankLinesCheck.IsChecked == true;
            s.PreferVectorGraphics = VectorGraphicsCheck.IsChecked == true;
            try
            {
                s.Save();
                // Setting DialogResult closes the dialog as successful. After a save failure the
                // window stays open with the edits intact.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e) => Show(new ExportSettings());
    }
}
