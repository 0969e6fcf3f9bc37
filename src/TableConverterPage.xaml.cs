/*
 * Page that turns pasted Markdown table text into a styled Word file. The style comes either from
 * the preset combo box or from a custom style returned by TableStyleDialog. The two are mutually
 * exclusive through _customStyle: picking a preset clears it, and accepting a custom style sets it
 * and deselects the combo. Export checks the input and feature access, asks for a save path, and
 * passes text, path, preset index and any custom style to TableConvertService. On success it
 * offers to open the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 表格转换页：Markdown 表格 → 带样式的 Word 表格（TableConvertService），样式取预设或 TableStyleDialog 自定义。
    /// </summary>
    public partial class TableConverterPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One service instance serves every export from this page.
        /// </summary>
        private readonly TableConvertService _service = new();
        /// <summary>Set by the style dialog; cleared when a preset is picked.</summary>
        private TableStyle? _customStyle;

        public TableConverterPage()
        {
            InitializeComponent();
            // Items are preset names in Presets order, so SelectedIndex doubles as the preset
            // index passed to the service and to the dialog.
            StyleCombo.ItemsSource = TableConvertService.Presets.Select(p => p.Name).ToList();
            StyleCombo.SelectedIndex = 0;
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            AcademicPaperAssistant.Services.WindowManager.GoBack(this);
        }

        private void StyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselection to -1, done by CustomStyle_Click, leaves the custom style and status
            // text untouched. Only a real preset choice clears them.
            if (StyleCombo.SelectedIndex >= 0)
            {
                _customStyle = null;
                StatusText.Text = $"样式：{StyleCombo.SelectedItem}";
            }
        }

        private void CustomStyle_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current custom style if there is one, else the selected
            // preset, else the first preset when nothing is selected.
            var initial = _customStyle ?? TableConvertService.Presets[Math.Max(0, StyleCombo.SelectedIndex)];
            var dialog = new TableStyleDialog(initial) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                // Deselecting shows that no preset is active. The selection handler ignores index
                // -1, so the custom style stored next stays in force.
                StyleCombo.SelectedIndex = -1;
                _customStyle = dialog.Result;
                StatusText.Text = $"样式：{_customStyle.Name}";
            }
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TableInput.Text))
            {
                MessageBox.Show("请先粘贴表格内容", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Empty input is rejected before the access check runs.
            if (!AccessControlHelper.Check(FeatureKey.TableConverter)) return;

            var dialog = new SaveFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                FileName = $"表格_{DateTime.Now:yyyyMMdd_HHmmss}.docx",
                Title = "保存 Word 文档"
            };
            if (dialog.ShowDialog() != true) return;

            // styleIndex is clamped to 0 because the combo sits at -1 while a custom style is
            // active. In that case the extra "style" entry carries the custom style.
            var args = new Dictionary<string, object>
            {
                ["markdownTable"] = TableInput.Text,
                ["outputPath"] = dialog.FileName,
                ["styleIndex"] = Math.Max(0, StyleCombo.SelectedIndex)
            };
            if (_customStyle != null) args["style"] = _customStyle;

            // Disabled across the await so a second click cannot start a parallel export. The
            // finally block re-enables the button on every path, including the return after an
            // error message.
            ExportBtn.IsEnabled = false;
            try
            {
                var result = await _service.ExecuteAsync(args);
                StatusText.Text = result.Success ? $"已导出：{dialog.FileName}" : result.Message;
                if (!result.Success)
                {
                    MessageBox.Show(result.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (MessageBox.Show("是否立即打开导出的 Word 文档？", "提示",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Shell execute opens the file with whatever application is associated with
                    // .docx.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            finally
            {
                ExportBtn.IsEnabled = true;
            }
        }
    }
}
