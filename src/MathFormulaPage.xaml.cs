using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 数学公式转换页：LaTeX / MathML → OMML，导出为 .docx（MathFormulaService），可复制 OMML。
    /// </summary>
    public partial class MathFormulaPage : System.Windows.Controls.UserControl
    {
        private readonly MathFormulaService _service = new();
        private string _lastOmml = "";

        public MathFormulaPage()
        {
            InitializeComponent();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            AcademicPaperAssistant.Services.WindowManager.GoBack(this);
        }

        private async void Convert_Click(object sender, RoutedEventArgs e)
        {
            var formula = FormulaInput.Text?.Trim();
            if (string.IsNullOrEmpty(formula))
            {
                MessageBox.Show("请先输入公式", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!AccessControlHelper.Check(FeatureKey.MathFormula)) return;

            var dialog = new SaveFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                FileName = $"公式_{DateTime.Now:yyyyMMdd_HHmmss}.docx",
                Title = "保存 Word 文档"
            };
            if (dialog.ShowDialog() != true) return;

            ConvertBtn.IsEnabled = false;
            StatusText.Text = "正在转换...";
            try
            {
                var result = await _service.ExecuteAsync(new Dictionary<string, object>
                {
                    ["formula"] = formula,
                    ["inputFormat"] = ((ComboBoxItem)InputFormatCombo.SelectedItem).Content.ToString()!,
                    ["outputPath"] = dialog.FileName
                });
                if (!result.Success)
                {
                    StatusText.Text = result.Message;
                    MessageBox.Show(result.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _lastOmml = result.Data?.GetType().GetProperty("omml")?.GetValue(result.Data) as string ?? "";
                OmmlOutput.Text = _lastOmml;
                CopyBtn.IsEnabled = _lastOmml.Length > 0;
                StatusText.Text = $"已导出：{dialog.FileName}";

                if (MessageBox.Show("是否立即打开导出的 Word 文档？", "提示",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            finally
            {
                ConvertBtn.IsEnabled = true;
            }
        }

        private void CopyOmml_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_lastOmml)) return;
            Clipboard.SetText(_lastOmml);
            StatusText.Text = "OMML 已复制到剪贴板";
        }
    }
}
