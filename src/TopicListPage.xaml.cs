/*
 * Lists saved topics newest first and lets the user make one of them the session's current topic.
 * The data lives in TopicSelectionPage's static members, which LoadTopics refreshes before
 * reading, so this page keeps no state of its own. Choosing a topic also publishes it to the
 * blackboard under "selected_topic".
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AcademicPaperAssistant;

/// <summary>
/// 我的选题 — 列出在论文选题页保存的选题（TopicSelectionPage.SavedTopics），
/// 并可把其中一个设为本次会话的当前选题，传给后续的文献检索与写作。
/// </summary>
public partial class TopicListPage : UserControl
{
    public TopicListPage()
    {
        InitializeComponent();
        LoadTopics();
    }

    private void LoadTopics()
    {
        TopicSelectionPage.RefreshSavedTopics();
        var topics = TopicSelectionPage.SavedTopics.OrderByDescending(t => t.SavedTime).ToList();
        TopicsList.ItemsSource = topics;
        EmptyHint.Visibility = topics.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var current = TopicSelectionPage.CurrentTopic;
        CurrentTopicText.Text = current != null ? $"当前选题：{current.Title}" : "";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadTopics();

    private void UseTopic_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its SavedTopicItem in Tag; a click from any other source is
        // ignored.
        if (sender is not Button { Tag: SavedTopicItem topic }) return;
        TopicSelectionPage.CurrentTopic = topic;
        // 与选题页保存时相同：发布到黑板，文献检索等页面据此预填主题
        Services.Agent.BlackboardService.Instance.Publish(
            "selected_topic",
            System.Text.Json.JsonSerializer.Serialize(new { title = topic.Title, description = topic.Description }),
            publisher: "topic_list",
            entryType: Services.Agent.BlackboardEntryType.Result);
        // The label is updated directly, so choosing a topic does not reload the list.
        CurrentTopicText.Text = $"当前选题：{topic.Title}";
    }

    private void NewTopics_Click(object sender, RoutedEventArgs e)
    {
        Services.WindowManager.NavigateInShell("TopicSelection", "论文选题");
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e)
    {
        Services.WindowManager.GoBack(this);
    }
}
