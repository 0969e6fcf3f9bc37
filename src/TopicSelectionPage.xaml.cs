/*
 * Drives a WPF page where the user enters keywords, a discipline, a difficulty and optional
 * innovation tags. These are sent as a rendered prompt to the default AI provider, and the topics
 * parsed from the streamed reply are shown as a checkable list. Checked topics are mirrored in a
 * summary panel. On save they are added by title to a static list, which is written to a JSON file
 * and shared with other code through SavedTopics and CurrentTopic. The saved list is loaded when
 * the page is built, and a failed load blocks later writes; for guests, each generation that
 * yields topics increments a counter kept in a text file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AcademicPaperAssistant;

/// <summary>
/// 选题选择页面 - 用户核心选题功能
/// </summary>
public partial class TopicSelectionPage
{
    /// <summary>
    /// Bound to TopicsList in the constructor, so adding to or clearing this collection updates the
    /// displayed results directly.
    /// </summary>
    private readonly ObservableCollection<TopicItem> _topics = new();
    /// <summary>
    /// Holds the Tag strings of the innovation buttons that are toggled on, in click order;
    /// BuildAiRequest joins them into the prompt.
    /// </summary>
    private readonly List<string> _selectedInnovations = new();
    private const int GuestMaxTopicCount = 1; // 访客限制：最多使用1次
    
    /// <summary>
    /// Static, so it outlives the page instance; LoadSavedTopics replaces the list object rather
    /// than refilling it, so callers should read the property again after RefreshSavedTopics
    /// instead of keeping an old reference.
    /// </summary>
    public static List<SavedTopicItem> SavedTopics { get; private set; } = new();
    private static readonly string SavedTopicsFilePath = AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetPath("saved_topics.json");
    /// <summary>
    /// Set when reading the saved file throws; while true, SaveTopicsToFile refuses to write, so a
    /// file that could not be parsed is not replaced by the in-memory list.
    /// </summary>
    private static bool _savedTopicsLoadFailed;
    /// <summary>
    /// Holds one integer as plain text; a missing or unparsable file counts as zero.
    /// </summary>
    private static readonly string TopicUsageCountFile = AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetPath("topic_generation_count.txt");

    /// <summary>
    /// Topics checked in the result list, in check order; the summary panel is rebuilt from it and
    /// SaveTopics_Click saves from it.
    /// </summary>
    private readonly List<TopicItem> _selectedTopics = new();

    /// <summary>本次会话选定的论文选题（供上下文传递给研究准备/文献综述/文稿撰写）</summary>
    public static SavedTopicItem? CurrentTopic { get; set; }

    public TopicSelectionPage()
    {
        InitializeComponent();
        // Binding once here lets later changes to _topics appear without assigning ItemsSource
        // again.
        TopicsList.ItemsSource = _topics;
        // Each page construction reloads the static saved list from disk, which also resets the
        // load-failure flag.
        LoadSavedTopics();
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e)
    {
        Services.WindowManager.GoBack(this);
    }

    private void InnovationTag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The Tag is both the key in _selectedInnovations and the text sent to the model, so every
        // innovation button needs a Tag; calling ToString on a null Tag throws.
        string tag = btn.Tag.ToString()!;

        // A second click on a selected tag removes it and restores the unselected colours, the
        // same pair Reset_Click applies to all buttons.
        if (_selectedInnovations.Contains(tag))
        {
            _selectedInnovations.Remove(tag);
            btn.Background = HexBrush("#E3F2FD");
            btn.Foreground = HexBrush("#2962FF");
        }
        else
        {
            _selectedInnovations.Add(tag);
            btn.Background = HexBrush("#2962FF");
            btn.Foreground = Brushes.White;
        }
    }

    private async void GenerateTopics_Click(object sender, RoutedEventArgs e)
    {
        // Configuration and access checks run before input validation, so the user is not asked to
        // fix inputs when generation could not run anyway.
        if (!Services.AI.AiProviderFactory.IsConfigured)
        {
            ShowError("系统配置错误，无法获取API配置。\n\n请联系管理员。");
            return;
        }

        if (!AccessControlHelper.Check(FeatureKey.TopicSelection))
            return;

        if (!ValidateInputs()) return;

        // ShowLoading clears earlier results, so each generation replaces the list rather than
        // appending to it.
        ShowLoading();

        try
        {
            AcademicPaperAssistant.Services.AI.Models.AiRequest request = BuildAiRequest();
            (string response, int tokensUsed) = await Task.Run(async () => await CallDeepSeekAPIStreaming(request));
            // A reply that fails to parse shows its own error box and returns an empty list, which
            // then also leads to the no-topics message below.
            List<TopicItem> topics = ParseStreamingResponse(response);

            HideLoading();

            if (topics.Count > 0)
            {
                foreach (TopicItem topic in topics)
                {
                    _topics.Add(topic);
                }

                TopicsList.Visibility = Visibility.Visible;
                TopicsPanel.Visibility = Visibility.Visible;
                TopicCountText.Text = $"共 {_topics.Count} 个选题";

                // Only guest generations that produced at least one topic are counted in the usage
                // file.
                if (!LoginHelper.IsUserLoggedIn())
                {
                    IncrementTopicUsageCount();
                }

                // Waits briefly before scrolling so the panel made visible above has had a chance
                // to lay out.
                await Task.Delay(100);
                TopicsPanel.BringIntoView();
            }
            else
            {
                MessageBox.Show("未能生成选题，请检查网络连接或重试", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                TopicsPanel.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // On failure the loading indicator is hidden and the whole results panel collapsed;
            // the message text comes from AiErrorPresenter.
            HideLoading();
            TopicsList.Visibility = Visibility.Visible;
            TopicsPanel.Visibility = Visibility.Collapsed;
            MessageBox.Show(GetDetailedError(ex), "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Logged-in users pass at once; guests at or above GuestMaxTopicCount are refused, with an
    /// optional login dialog, and guests below it must confirm. With the limit of 1, a stored count
    /// of 0 asks for confirmation and a count of 1 refuses.
    /// </summary>
    private bool CheckGuestAccess()
    {
        if (LoginHelper.IsUserLoggedIn())
        {
            return true;
        }

        int currentCount = GetTopicUsageCount();
        if (currentCount >= GuestMaxTopicCount)
        {
            if (MessageBox.Show($"访客模式最多可使用 {GuestMaxTopicCount} 次。\n\n您已用完所有次数，请注册登录以无限使用。\n\n是否前往登录？",
                "使用限制", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                new LoginWindow().ShowDialog();
            }
            return false;
        }

        return MessageBox.Show($"访客模式只能使用 {GuestMaxTopicCount} 次AI选题功能。\n\n注册登录后可无限使用。\n\n是否继续？",
            "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private bool ValidateInputs()
    {
        if (string.IsNullOrWhiteSpace(KeywordsTextBox.Text))
        {
            ShowWarn("请输入研究方向或关键词");
            return false;
        }

        // Index 0 is treated as the unselected placeholder, so a real discipline must sit at index
        // 1 or higher.
        if (DisciplineComboBox.SelectedIndex == 0)
        {
            ShowWarn("请选择学科领域");
            return false;
        }

        return true;
    }

    private void ShowLoading()
    {
        TopicsPanel.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Visible;
        TopicsList.Visibility = Visibility.Collapsed;
        _topics.Clear();
    }

    private void HideLoading()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
    }

    private AcademicPaperAssistant.Services.AI.Models.AiRequest BuildAiRequest()
    {
        // The visible Content text of the chosen item goes into the prompt; with no selection it
        // becomes an empty string in the variables below.
        string? discipline = (DisciplineComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
        string? difficulty = (DifficultyComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
        // With no tags chosen the prompt receives the literal 不限; tags A and B become A、B.
        string innovations = _selectedInnovations.Count > 0 ? string.Join("、", _selectedInnovations) : "不限";

        // These keys are the placeholder names used when the topic_selection template is rendered.
        var vars = new Dictionary<string, string>
        {
            { "keywords",    KeywordsTextBox.Text },
            { "background",  BackgroundTextBox.Text },
            { "discipline",  discipline ?? "" },
            { "difficulty",  difficulty ?? "" },
            { "innovations", innovations }
        };

        Services.Prompt.PromptLoader loader = new();
        return loader.LoadAndRender("topic_selection", vars);
    }

    /// <summary>
    /// Appends every streamed chunk in arrival order and returns the trimmed full text with the
    /// token total from the provider's final response.
    /// </summary>
    private static async Task<(string result, int totalTokens)> CallDeepSeekAPIStreaming(
        AcademicPaperAssistant.Services.AI.Models.AiRequest request)
    {
        StringBuilder resultBuilder = new();

        AcademicPaperAssistant.Services.AI.Models.AiResponse response = await AcademicPaperAssistant.Services.AI.AiProviderFactory.Default.SendStreamingAsync(
            request,
            chunk => resultBuilder.Append(chunk));

        return (resultBuilder.ToString().Trim(), response.TotalTokens);
    }

    private static List<TopicItem> ParseStreamingResponse(string content)
    {
        try
        {
            // Takes the span from the first [ to the last ], so text around the JSON array is
            // ignored; for a reply like "Here: [{...},{...}] done" only the bracketed part is
            // deserialized.
            int jsonStart = content.IndexOf('[');
            int jsonEnd = content.LastIndexOf(']');

            // If ] comes before [, the length is negative and Substring throws, so the catch below
            // shows an error and returns an empty list.
            if (jsonStart >= 0 && jsonEnd >= 0)
            {
                string jsonArray = content.Substring(jsonStart, jsonEnd - jsonStart + 1);

                // Case-insensitive matching lets lower-case keys such as title in the model's JSON
                // fill TopicItem's properties.
                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                return JsonSerializer.Deserialize<List<TopicItem>>(jsonArray, options)
                    ?? new List<TopicItem>();
            }

            return new List<TopicItem>();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"解析API响应时出错：{AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message)}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return new List<TopicItem>();
        }
    }

    private static string GetDetailedError(Exception ex)
    {
        return AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message);
    }

    private void TopicCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Each checkbox's Tag must hold its TopicItem; a checkbox without one is ignored.
        if (sender is not CheckBox checkBox || checkBox.Tag is not TopicItem topic) return;

        if (sender is CheckBox cb && cb.IsChecked == true)
        {
            // The Contains check keeps a topic from being listed twice if the checked event fires
            // again for it.
            if (cb.IsChecked == true && !_selectedTopics.Contains(topic))
                _selectedTopics.Add(topic);
        }
        else
        {
            _selectedTopics.Remove(topic);
        }

        UpdateSelectedTopicsPanel();
    }

    private void UpdateSelectedTopicsPanel()
    {
        // The panel is rebuilt from scratch on every change, so its bubbles always match
        // _selectedTopics in order.
        SelectedTopicsPanel.Children.Clear();

        if (_selectedTopics.Count == 0)
        {
            ResultPanel.Visibility = Visibility.Collapsed;
            return;
        }

        ResultPanel.Visibility = Visibility.Visible;

        foreach (TopicItem topic in _selectedTopics)
        {
            Border bubble = new()  // 每个选题保留泡泡样式
            {
                Background = HexBrush("#E8F5E9"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12),
                BorderBrush = HexBrush("#4CAF50"),
                BorderThickness = new Thickness(1)
            };

            bubble.Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text       = topic.Title,
                        FontSize   = 15,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = HexBrush("#2E7D32")
                    }
                }
            };

            SelectedTopicsPanel.Children.Add(bubble);
        }
    }

    private async void SaveTopics_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTopics.Count == 0)
        {
            ShowWarn("请至少选择一个选题");
            return;
        }

        int newCount = 0;
        SavedTopicItem? lastSaved = null;
        foreach (TopicItem topic in _selectedTopics)
        {
            // Duplicates are found by exact title only, so a topic already saved under the same
            // title is skipped even if its other fields differ.
            if (!SavedTopics.Any(t => t.Title == topic.Title))
            {
                SavedTopicItem saved = new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = topic.Title,
                    Description = topic.Description,
                    Innovation = topic.Innovation,
                    Difficulty = topic.Difficulty,
                    SavedTime = DateTime.Now
                };
                SavedTopics.Add(saved);
                // The last newly saved topic becomes CurrentTopic; if every selected topic was
                // already saved, CurrentTopic keeps its earlier value.
                lastSaved = saved;
                newCount++;
            }
        }
        if (lastSaved != null)
        {
            CurrentTopic = lastSaved;
        }

        if (newCount == 0)
        {
            ShowWarn("选中的选题均已保存");
            return;
        }

        // Writes the whole static list, not only the new items; after a failed load it shows an
        // error and writes nothing, while the new items stay in memory.
        SaveTopicsToFile();

        // 将最后选中的选题和研究背景持久化到长期记忆（后续阶段可注入利用）
        if (lastSaved != null)
        {
            // The memory and blackboard steps use the keywords now in the text box, which may
            // differ from those used when the topic was generated.
            await MemoryManager.SaveTopicMemoryAsync(
                lastSaved.Id, lastSaved.Title, lastSaved.Description,
                KeywordsTextBox.Text, lastSaved.Difficulty);

            // ★ 发布到黑板
            Services.Agent.BlackboardService.Instance.Publish(
                "selected_topic",
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    title = lastSaved.Title,
                    keywords = KeywordsTextBox.Text,
                    description = lastSaved.Description
                }),
                publisher: "topic_selection",
                entryType: Services.Agent.BlackboardEntryType.Result);
        }

        MessageBox.Show($"成功保存 {newCount} 个新选题！\n总计已保存 {SavedTopics.Count} 个选题。",
            "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        KeywordsTextBox.Text    = "";
        BackgroundTextBox.Text = "";
        // Puts both combo boxes back on their first entry; for the discipline box that is the
        // entry ValidateInputs rejects.
        DisciplineComboBox.SelectedIndex = 0;
        DifficultyComboBox.SelectedIndex = 0;
        _selectedInnovations.Clear();
        _topics.Clear();
        _selectedTopics.Clear();

        TopicsPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;

        // Only the colours are reset here; _selectedInnovations was cleared above, so selection
        // state and button look agree again.
        foreach (UIElement child in InnovationPanel.Children)
        {
            if (child is Button btn)
            {
                btn.Background = HexBrush("#E3F2FD");
                btn.Foreground = HexBrush("#2962FF");
            }
        }
    }

    private static void LoadSavedTopics()
    {
        try
        {
            _savedTopicsLoadFailed = false;
            // A missing file leaves SavedTopics unchanged and counts as a successful load.
            if (!File.Exists(SavedTopicsFilePath)) return;

            string json = File.ReadAllText(SavedTopicsFilePath, Encoding.UTF8);
            // Default options mean case-sensitive property names, which match the names
            // SaveTopicsToFile writes with its own options.
            List<SavedTopicItem>? topics = JsonSerializer.Deserialize<List<SavedTopicItem>>(json);
            // A literal null in the file leaves the current list in place.
            if (topics != null)
                SavedTopics = topics;
        }
        catch (Exception ex)
        {
            _savedTopicsLoadFailed = true;
            MessageBox.Show($"读取已保存选题失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public static void RefreshSavedTopics()
    {
        LoadSavedTopics();
    }

    private static void SaveTopicsToFile()
    {
        try
        {
            if (_savedTopicsLoadFailed)
            {
                MessageBox.Show("已保存选题文件无法读取，为保留原有内容，本次未写入文件。", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string? dir = Path.GetDirectoryName(SavedTopicsFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder       = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            string json = JsonSerializer.Serialize(SavedTopics, options);
            File.WriteAllText(SavedTopicsFilePath, json, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存选题到文件失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private int GetTopicUsageCount()
    {
        try
        {
            if (!File.Exists(TopicUsageCountFile)) return 0;
            // Any non-integer content or read error gives zero, so the next increment writes 1.
            return int.TryParse(File.ReadAllText(TopicUsageCountFile), out int count) ? count : 0;
        }
        catch { return 0; }
    }

    private void IncrementTopicUsageCount()
    {
        try
        {
            string? dir = Path.GetDirectoryName(TopicUsageCountFile);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Reads then writes the count: a stored 2 becomes 3; errors are swallowed, so on
            // failure the count simply does not advance.
            File.WriteAllText(TopicUsageCountFile, (GetTopicUsageCount() + 1).ToString());
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds a new brush on each call from a #RRGGBB string; ConvertFromString throws on text it
    /// cannot parse.
    /// </summary>
    private static SolidColorBrush HexBrush(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    private static void ShowWarn(string msg)  => MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
    private static void ShowError(string msg) => MessageBox.Show(msg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
}
