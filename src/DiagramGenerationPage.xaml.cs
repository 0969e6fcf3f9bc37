/*
 * Drives a chat-style chart generator. Send_Click adds the user turn to _history and sends a copy
 * of the whole history, the optional data file and any forced chart type to
 * ChartGenerationService. ShowResult records the reply in the same history and renders an image
 * card or a Mermaid card in both the chat and the gallery. _cts is set only while a request runs
 * and doubles as the busy flag that blocks a second send. NewChat_Click resets the conversation
 * but keeps the gallery.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant;

/// <summary>
/// 图表生成页：多轮对话经 ChartGenerationService.GenerateFromConversationAsync 出数据图（PNG）或 Mermaid 图，
/// 结果进入「图集」标签；点图片或 Mermaid 卡片打开预览窗口。
/// </summary>
public partial class DiagramGenerationPage : UserControl
{
    private readonly ChartGenerationService _service = new();
    /// <summary>
    /// Holds alternating user and assistant turns. The full list is sent with every request.
    /// </summary>
    private readonly List<ChatTurn> _history = new();
    /// <summary>
    /// Local path of the chosen data file, passed as DataFileServerPath until NewChat_Click clears
    /// it.
    /// </summary>
    private string? _dataFilePath;
    private CancellationTokenSource? _cts;

    public DiagramGenerationPage()
    {
        InitializeComponent();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled request ends in Send_Click's catch block, which drops the pending user turn.
        _cts?.Cancel();
        WindowManager.GoBack(this);
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, Shift+Enter starts a new line.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            Send_Click(sender, e);
        }
    }

    private void DataFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择数据文件",
            Filter = "数据文件 (*.csv;*.xlsx;*.xls;*.json;*.txt)|*.csv;*.xlsx;*.xls;*.json;*.txt|所有文件 (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        _dataFilePath = dlg.FileName;
        DataFileText.Text = Path.GetFileName(dlg.FileName);
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // Gallery cards are not removed here, so images from earlier conversations stay available.
        _history.Clear();
        _dataFilePath = null;
        DataFileText.Text = "";
        while (ChatPanel.Children.Count > 1) ChatPanel.Children.RemoveAt(1);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();
        // Empty input, or a request already in flight, is ignored; the Enter key handler reaches
        // this same check.
        if (text.Length == 0 || _cts != null) return;
        InputBox.Text = "";
        _history.Add(new ChatTurn { Role = "user", Content = text });
        AddBubble(text, isUser: true);
        var waiting = AddBubble("正在生成…", isUser: false);

        SendBtn.IsEnabled = false;
        _cts = new CancellationTokenSource();
        try
        {
            // The history is copied, so later changes to _history cannot alter the request in
            // flight.
            var request = new ConversationRequest
            {
                History = new List<ChatTurn>(_history),
                DataFileServerPath = _dataFilePath,
                DataFileName = _dataFilePath != null ? Path.GetFileName(_dataFilePath) : null,
                ForcedChartType = (ChartTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } forced ? forced : null
            };
            var result = await _service.GenerateFromConversationAsync(request, _cts.Token);
            ChatPanel.Children.Remove(waiting);
            ShowResult(result);
        }
        catch (Exception ex)
        {
            ChatPanel.Children.Remove(waiting);
            AddBubble("⚠️ 生成失败：" + Services.AI.AiErrorPresenter.Friendly(ex.Message), isUser: false);
            // The failed request stays out of the history so the next turn starts clean.
            _history.RemoveAt(_history.Count - 1);
        }
        finally
        {
            _cts = null;
            SendBtn.IsEnabled = true;
        }
    }

    private void ShowResult(ChartResult result)
    {
        // Reply fallback order: the service's text, then a generic success message, then the error
        // message or a generic failure.
        var reply = result.AssistantReply ?? (result.Success ? "已生成" : result.ErrorMessage ?? "生成失败");
        // On failure the error is appended unless it is already the reply, so it never appears
        // twice.
        if (!result.Success && !string.IsNullOrEmpty(result.ErrorMessage) && reply != result.ErrorMessage)
            reply += "\n" + result.ErrorMessage;
        // The assistant turn is stored even on failure, so turns stay paired in the history.
        _history.Add(new ChatTurn { Role = "assistant", Content = reply });
        AddBubble(reply, isUser: false);
        if (!result.Success) return;

        // Only an existing PNG or JPEG file gets an image card; any other path falls through to
        // the Mermaid check.
        if (!string.IsNullOrEmpty(result.ImagePath) && File.Exists(result.ImagePath)
            && Path.GetExtension(result.ImagePath).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg")
        {
            ChatPanel.Children.Add(ImageCard(result.ImagePath, 420));
            GalleryPanel.Children.Insert(0, ImageCard(result.ImagePath, 220));
        }
        else if (result.ChartType == "mermaid" && !string.IsNullOrWhiteSpace(result.XmlContent))
        {
            // The Mermaid source is written to a timestamped temp file because the preview window
            // opens a path.
            var mmd = TempFileManager.GetTimestampedPath("diagram", "mmd");
            File.WriteAllText(mmd, result.XmlContent);
            ChatPanel.Children.Add(MermaidCard(mmd, result.XmlContent));
            // Chat and gallery each get their own card, because a WPF element can have only one
            // parent. Insert(0) puts the newest card first in the gallery.
            GalleryPanel.Children.Insert(0, MermaidCard(mmd, result.XmlContent));
        }
        ChatScroll.ScrollToEnd();
    }

    private Border AddBubble(string text, bool isUser)
    {
        // User bubbles sit on the right with an 80-pixel left margin, and replies sit on the left
        // with an 80-pixel right margin. The read-only TextBox keeps the text selectable.
        var bubble = new Border
        {
            Background = new SolidColorBrush(isUser ? Color.FromRgb(0xE8, 0xF0, 0xFE) : Color.FromRgb(0xF5, 0xF5, 0xF5)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(isUser ? 80 : 0, 8, isUser ? 0 : 80, 0),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = new TextBox
            {
                Text = text, TextWrapping = TextWrapping.Wrap, IsReadOnly = true,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent
            }
        };
        ChatPanel.Children.Add(bubble);
        ChatScroll.ScrollToEnd();
        return bubble;
    }

    private static Border ImageCard(string path, double width)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards;
        // Freeze makes the bitmap shareable and immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        bitmap.Freeze();
        var card = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE7, 0xED)), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(4), Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left, ToolTip = path,
            Child = new Image { Source = bitmap, Width = width, Stretch = Stretch.Uniform }
        };
        card.MouseLeftButtonUp += (_, _) => MediaPreviewPage.ShowImage(path);
        return card;
    }

    private static Border MermaidCard(string mmdPath, string code)
    {
        var card = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE7, 0xED)), BorderThickness = new Thickness(1),
            Background = Brushes.White, Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(8),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 420,
            ToolTip = "点击预览 / 导出",
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "📊 Mermaid 图表（点击预览）", FontWeight = FontWeights.SemiBold },
                    new TextBlock
                    {
                        Text = code.Length > 300 ? code[..300] + "…" : code, FontFamily = new FontFamily("Consolas"),
                        Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x62, 0x66)), TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
        card.MouseLeftButtonUp += (_, _) => MermaidPreviewWindow.Show(mmdPath);
        return card;
    }
}
