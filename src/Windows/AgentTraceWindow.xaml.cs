/*
 * Shows a list of conversation traces, each with numbered turns that hold reasoning text, reply
 * content and tool call records, and lets the user expand, collapse, copy or save them. LoadTrace
 * keeps the raw list in _conversations for export, maps it to display objects with precomputed
 * visibility flags and character counts for binding, and writes a summary into StatsText. Copy and
 * save handlers rebuild Markdown-style text through FormatConversation and AppendTurnMarkdown,
 * while copying one turn first climbs the visual tree to find its bound ConversationTraceDisplay.
 * Clipboard writes are retried before a failure is reported. LoadTrace should run before any copy
 * or save, otherwise exports hold no conversations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Windows;

public partial class AgentTraceWindow : Window
{
    /// <summary>
    /// Starts empty so BuildAllText and CopyConversation_Click work before LoadTrace; LoadTrace
    /// replaces it with the caller's list reference.
    /// </summary>
    private List<ConversationTrace> _conversations = new();

    public AgentTraceWindow()
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);
        // Records when the window opened; BuildAllText stamps its own export time instead.
        TimestampText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// 加载并展示执行轨迹数据
    /// </summary>
    public void LoadTrace(List<ConversationTrace> conversations)
    {
        // Copy and save format from this raw list rather than the display items, so later changes
        // the caller makes to the list appear in exports but not on screen.
        _conversations = conversations;

        // 转换为显示模型
        var displayItems = conversations.Select(conv => new ConversationTraceDisplay
        {
            ConversationIndex = conv.Index,
            UserMessagePreview = conv.UserMessagePreview,
            Turns = conv.Turns.Select(t => new TurnTraceDisplay
            {
                TurnNumber = t.TurnNumber,
                ModelUsed = t.ModelUsed,
                Reasoning = t.Reasoning,
                Content = t.Content,
                Tools = t.Tools,
                HasReasoning = string.IsNullOrEmpty(t.Reasoning) ? Visibility.Collapsed : Visibility.Visible,
                HasContent = string.IsNullOrWhiteSpace(t.Content) ? Visibility.Collapsed : Visibility.Visible,
                HasTools = t.Tools.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
                ReasoningCharCount = t.Reasoning.Length,
                ContentCharCount = t.Content.Length,
                ToolCount = t.Tools.Count,
            }).ToList(),
        }).ToList();

        // The flags follow the same tests as AppendTurnMarkdown: reasoning is hidden only when
        // null or empty, content also when whitespace-only. Reasoning and Content must not be
        // null, because their Length is read above.
        ConversationItems.ItemsSource = displayItems;

        // 更新统计
        var totalTurns = conversations.Count;
        // totalTurns holds the conversation count and totalRounds the number of turns across all
        // conversations.
        var totalRounds = conversations.Sum(c => c.Turns.Count);
        var totalReasoning = conversations.Sum(c => c.Turns.Sum(t => t.Reasoning.Length));
        var totalTools = conversations.Sum(c => c.Turns.Sum(t => t.Tools.Count));
        // Example: two conversations with 3 and 1 turns, 12345 reasoning characters and 4 tool
        // calls give "2 段对话 | 4 轮 | 12,345 推理字符 | 4 工具调用"; N0 uses the current culture's group
        // separator.
        StatsText.Text = $"{totalTurns} 段对话 | {totalRounds} 轮 | {totalReasoning:N0} 推理字符 | {totalTools} 工具调用";
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllExpanders(true);
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllExpanders(false);
    }

    private void SetAllExpanders(bool isExpanded)
    {
        // Works on the item containers rather than the data, because expansion state lives on
        // Expander controls in the visual tree.
        for (var i = 0; i < ConversationItems.Items.Count; i++)
        {
            var container = ConversationItems.ItemContainerGenerator.ContainerFromIndex(i);
            SetExpandersInContainer(container, isExpanded);
        }
    }

    /// <summary>
    /// Depth-first walk that keeps descending after a match, so expanders nested inside other
    /// expanders are set as well.
    /// </summary>
    private void SetExpandersInContainer(DependencyObject parent, bool isExpanded)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is Expander expander)
            {
                expander.IsExpanded = isExpanded;
            }
            SetExpandersInContainer(child, isExpanded);
        }
    }

    /// <summary>
    /// The Tag holds only the turn number, which repeats across conversations, so the owning
    /// conversation is found from the button's place in the visual tree before the turn is looked
    /// up.
    /// </summary>
    private void CopyTurn_Click(object sender, RoutedEventArgs e)
    {
        // 从 Tag 获取轮次 TurnNumber（int）
        if (sender is not Button btn || btn.Tag is not int turnNum) return;
        var conv = FindParentConversation(btn);
        if (conv == null) return;
        // A duplicate turn number within one conversation resolves to the first match.
        var turn = conv.Turns.FirstOrDefault(t => t.TurnNumber == turnNum);
        if (turn == null) return;
        var formattedText = FormatSingleTurn(conv.ConversationIndex, turn);
        SafeSetClipboard(formattedText, "轮次内容");
    }

    private void CopyConversation_Click(object sender, RoutedEventArgs e)
    {
        // 从 Tag 获取对话序号（int）
        if (sender is not Button btn || btn.Tag is not int convIndex) return;
        // Looked up in the raw list by Index; if two conversations share an Index, the first is
        // copied.
        var conv = _conversations.FirstOrDefault(c => c.Index == convIndex);
        if (conv == null) return;
        var formattedText = FormatConversation(conv);
        SafeSetClipboard(formattedText, "对话内容");
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        var all = BuildAllText();
        SafeSetClipboard(all, "全部轨迹");
    }

    private void SaveToTxt_Click(object sender, RoutedEventArgs e)
    {
        var all = BuildAllText();
        if (string.IsNullOrWhiteSpace(all))
        {
            MessageBox.Show("当前没有可保存的轨迹内容。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested name ends in .txt even if the Markdown filter is picked; AddExtension only
        // appends DefaultExt when the typed name has no extension.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存执行轨迹",
            Filter = "文本文件 (*.txt)|*.txt|Markdown (*.md)|*.md|所有文件 (*.*)|*.*",
            FileName = $"执行轨迹_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            DefaultExt = ".txt",
            AddExtension = true,
        };

        // ShowDialog returns bool?, and Cancel or closing the dialog give false, hence the
        // comparison with true.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // UTF8Encoding(true) writes a byte order mark so editors detect UTF-8 for the Chinese
            // headings; an existing file is overwritten.
            System.IO.File.WriteAllText(dlg.FileName, all, new UTF8Encoding(true));
            if (MessageBox.Show($"已保存到：\n{dlg.FileName}\n\n是否立即打开所在文件夹？",
                    "保存成功", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try
                {
                    // /select opens Explorer with the saved file highlighted; the inner catch
                    // keeps a failure here from reaching the outer handler and being reported as a
                    // failed save.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{dlg.FileName}\"");
                }
                catch { /* 非关键 */ }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存失败：" + ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>构造整份轨迹的纯文本</summary>
    private string BuildAllText()
    {
        var sb = new StringBuilder();
        // Uses the export time, not the window-open time shown in TimestampText.
        sb.AppendLine($"# 执行轨迹 · {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        // Reuses the on-screen stats line, so the export reflects the last LoadTrace.
        sb.AppendLine(StatsText.Text);
        sb.AppendLine();
        foreach (var conv in _conversations)
        {
            sb.Append(FormatConversation(conv));
            sb.AppendLine();
        }
        // TrimEnd drops the trailing blank lines that each conversation block adds.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 安全写入剪贴板：剪贴板可能被其它程序短暂占用，
    /// 这里最多尝试 5 次（间隔 80ms），失败则弹窗提示。
    /// 同时传 copy:true 让内容在应用退出后依然可粘贴。
    /// </summary>
    private void SafeSetClipboard(string text, string label)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("没有可复制的内容。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        const int maxRetry = 5;
        for (var attempt = 0; attempt < maxRetry; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(text, copy: true);
                return; // 成功
            }
            catch (Exception)
            {
                // On the fifth failure the warning replaces another sleep, so at most four 80 ms
                // waits, 320 ms in all, block the UI thread.
                if (attempt == maxRetry - 1)
                {
                    MessageBox.Show(
                        $"复制失败：剪贴板被其它程序占用，请稍后重试。\n\n提示：也可使用「保存为 TXT」把轨迹导出到文件。",
                        "复制失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                System.Threading.Thread.Sleep(80);
            }
        }
    }

    /// <summary>
    /// Starts at the parent and climbs until a ContentPresenter whose Content is a
    /// ConversationTraceDisplay; presenters holding a TurnTraceDisplay fail the type test and are
    /// passed over. Returns null if none is found.
    /// </summary>
    private ConversationTraceDisplay? FindParentConversation(DependencyObject element)
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(element);
        while (parent != null)
        {
            if (parent is ContentPresenter cp && cp.Content is ConversationTraceDisplay ctd)
                return ctd;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    // ═══════════════════════════════════
    // 格式化导出逻辑
    // ═══════════════════════════════════
    private static string FormatConversation(ConversationTrace conv)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"## 对话 {conv.Index}");
        // The preview quote line is written only when non-blank, matching nothing else in the
        // block.
        if (!string.IsNullOrWhiteSpace(conv.UserMessagePreview))
            sb.AppendLine($"> {conv.UserMessagePreview}");
        sb.AppendLine();

        foreach (var turn in conv.Turns)
        {
            AppendTurnMarkdown(sb, turn);
        }
        return sb.ToString();
    }

    private static string FormatSingleTurn(int convIndex, TurnTraceDisplay turn)
    {
        var sb = new StringBuilder();
        // This heading adds the conversation number; AppendTurnMarkdown then writes its own turn
        // heading below it.
        sb.AppendLine($"## 对话 {convIndex} · 轮次 {turn.TurnNumber} ({turn.ModelUsed})");
        sb.AppendLine();
        // Rebuilds a TurnTrace from the display object so a single-turn copy shares
        // AppendTurnMarkdown with full exports; the Tools list is the same reference, not a copy.
        AppendTurnMarkdown(sb, new TurnTrace
        {
            TurnNumber = turn.TurnNumber,
            ModelUsed = turn.ModelUsed,
            Reasoning = turn.Reasoning,
            Content = turn.Content,
            Tools = turn.Tools,
        });
        return sb.ToString().TrimEnd();
    }

    private static void AppendTurnMarkdown(StringBuilder sb, TurnTrace turn)
    {
        // Sections follow in the order reasoning, reply, tools, each skipped under the same test
        // that sets its visibility flag in LoadTrace.
        sb.AppendLine($"### 轮次 {turn.TurnNumber} ({turn.ModelUsed})");
        sb.AppendLine();

        if (!string.IsNullOrEmpty(turn.Reasoning))
        {
            sb.AppendLine("#### 推理");
            sb.AppendLine(turn.Reasoning);
            sb.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(turn.Content))
        {
            sb.AppendLine("#### 回复");
            sb.AppendLine(turn.Content);
            sb.AppendLine();
        }

        if (turn.Tools.Count > 0)
        {
            sb.AppendLine("#### 工具调用");
            foreach (var tool in turn.Tools)
            {
                var status = tool.IsError ? "❌" : "✅";
                // Example: a failed tool named search taking 120 ms gives "- ❌ **search** (120ms)"
                // and then an indented output line; multi-line output is inserted as it is.
                sb.AppendLine($"- {status} **{tool.ToolName}** ({tool.ElapsedMs}ms)");
                sb.AppendLine($"  - 输出: {tool.Output}");
            }
            sb.AppendLine();
        }
    }
}

// ─── 显示模型 ───

public class ConversationTraceDisplay
{
    /// <summary>
    /// FindParentConversation recognises a conversation's item container by this type.
    /// </summary>
    public int ConversationIndex { get; set; }
    public string UserMessagePreview { get; set; } = "";
    public List<TurnTraceDisplay> Turns { get; set; } = new();
}

/// <summary>
/// Per-turn binding object; the Has fields are Visibility values bound directly, and the counts are
/// character lengths of Reasoning and Content plus the number of tool records.
/// </summary>
public class TurnTraceDisplay
{
    public int TurnNumber { get; set; }
    public string ModelUsed { get; set; } = "";
    public string Reasoning { get; set; } = "";
    public string Content { get; set; } = "";
    public List<ToolCallRecord> Tools { get; set; } = new();
    public Visibility HasReasoning { get; set; }
    public Visibility HasContent { get; set; }
    public Visibility HasTools { get; set; }
    public int ReasoningCharCount { get; set; }
    public int ContentCharCount { get; set; }
    public int ToolCount { get; set; }
}
