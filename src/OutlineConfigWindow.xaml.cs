/*
 * Edits the outline-optimization settings held in an OutlinePromptConfig. The constructor loads
 * them into the form. SaveConfig_Click copies the form back, clamps the numeric fields and writes
 * the file. ResetToDefault_Click swaps in a fresh default object and refills the form without
 * saving. All three share the config field, which LoadConfig reads from storage only while it is
 * null.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 论文大纲优化配置窗口
    /// </summary>
    public partial class OutlineConfigWindow : Window
    {
        /// <summary>
        /// Holds the instance being edited; a reset replaces it, and only Save writes it out.
        /// </summary>
        private OutlinePromptConfig config;

        public OutlineConfigWindow()
        {
            InitializeComponent();
            SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);
            LoadConfig();

            // 绑定滑块值变化事件
            ConcurrentSlider.ValueChanged += (s, e) =>
            {
                // The cast truncates the slider's double, and saving uses the same cast, so the
                // label shows the value that will be stored.
                ConcurrentValueText.Text = ((int)ConcurrentSlider.Value).ToString();
            };
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private void LoadConfig()
        {
            // Reads from storage only on first use; after a reset the field already holds the new
            // default object, so the form is refilled from that object and not from the saved
            // file.
            config ??= OutlinePromptConfig.Load();

            // API 配置
            ApiUrlBox.Text = config.ApiConfig.ApiUrl;
            ApiKeyBox.Text = config.ApiConfig.ApiKey;
            ModelBox.Text = config.ApiConfig.Model;
            TemperatureBox.Text = config.ApiConfig.Temperature.ToString();
            MaxTokensBox.Text = config.ApiConfig.MaxTokens.ToString();
            TimeoutBox.Text = config.ApiConfig.TimeoutSeconds.ToString();
            EnableStreamingCheck.IsChecked = config.ApiConfig.EnableStreaming;
            ConcurrentSlider.Value = config.ApiConfig.ConcurrentRequests;
            ConcurrentValueText.Text = config.ApiConfig.ConcurrentRequests.ToString();

            // 提示词配置
            SystemPromptBox.Text = config.SystemPrompt;
            PromptTemplateBox.Text = config.OutlineOptimizationTemplate;
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 保存 API 配置
                config.ApiConfig.ApiUrl = ApiUrlBox.Text.Trim();
                config.ApiConfig.ApiKey = ApiKeyBox.Text.Trim();
                config.ApiConfig.Model = ModelBox.Text.Trim();

                // Text that does not parse leaves the previous value in place, and parsing follows
                // the current culture. Temperature is clamped to 0 to 2, so 3.5 becomes 2.0.
                if (double.TryParse(TemperatureBox.Text, out double temp))
                {
                    config.ApiConfig.Temperature = Math.Max(0.0, Math.Min(2.0, temp));
                }

                if (int.TryParse(MaxTokensBox.Text, out int tokens))
                {
                    // Clamped to 100 to 4000, so 50 becomes 100 and 9000 becomes 4000.
                    config.ApiConfig.MaxTokens = Math.Max(100, Math.Min(4000, tokens));
                }

                if (int.TryParse(TimeoutBox.Text, out int timeout))
                {
                    // Clamped to 10 to 300 seconds, so 5 becomes 10.
                    config.ApiConfig.TimeoutSeconds = Math.Max(10, Math.Min(300, timeout));
                }

                // An indeterminate checkbox counts as enabled.
                config.ApiConfig.EnableStreaming = EnableStreamingCheck.IsChecked ?? true;
                config.ApiConfig.ConcurrentRequests = (int)ConcurrentSlider.Value;

                // 保存提示词配置
                config.SystemPrompt = SystemPromptBox.Text.Trim();
                config.OutlineOptimizationTemplate = PromptTemplateBox.Text.Trim();

                // 保存到文件
                config.Save();

                // The window closes only after Save returns; if an exception is thrown, the catch
                // keeps the window open with the edits intact.
                MessageBox.Show("配置已保存！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 恢复默认配置
        /// </summary>
        private void ResetToDefault_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "确认恢复默认配置？\n\n当前配置将被覆盖，此操作不可撤销。",
                "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // 创建默认配置
                config = new OutlinePromptConfig();
                // The defaults are only shown in the form; the file keeps the old settings until
                // the user presses save.
                LoadConfig();
                MessageBox.Show("已恢复默认配置，请点击保存按钮应用更改。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
