/*
 * Builds in code a window that shows a pending script before it runs: a header with the tool name
 * and optional intent, a read-only dark code box, and a footer with line and character counts plus
 * Copy and Close buttons. The constructor does all the work; the only side effects are writing to
 * the clipboard on Copy and closing on Close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AcademicPaperAssistant.Pages.Review;

/// <summary>
/// 只读的脚本详情弹窗：展示待执行脚本的原始内容，可复制或关闭。
/// </summary>
public class ScriptDetailWindow : Window
{
    public ScriptDetailWindow(string script, string intent, string toolName)
    {
        Title = "待执行脚本";
        Width = 920; Height = 660;
        MinWidth = 620; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Owner is the application's main window, which CenterOwner uses for placement; this needs
        // Application.Current to be available.
        Owner = Application.Current.MainWindow;

        // Header and footer are docked before the text box is added, so the text box, as the last
        // child, fills the remaining middle space.
        var root = new DockPanel();

        // 顶部
        var header = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F8")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12),
        };
        var headerStack = new StackPanel { Orientation = Orientation.Vertical };
        headerStack.Children.Add(new TextBlock
        {
            Text = $"🐍 {toolName}",
            FontSize = 14, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937"))
        });
        // The intent line is left out entirely when intent is empty or whitespace.
        if (!string.IsNullOrWhiteSpace(intent))
        {
            headerStack.Children.Add(new TextBlock
            {
                Text = $"目的：{intent}",
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666")),
                Margin = new Thickness(0, 4, 0, 0),
            });
        }
        header.Child = headerStack;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // 底部状态栏
        var statusBar = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFAFC")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10),
        };
        var statusGrid = new Grid();
        // The star column gives the stats text all leftover width; the auto column sizes to the
        // buttons.
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Counts newlines plus one, so an empty script shows 1 line and a trailing newline adds
        // one; script.Length counts UTF-16 characters.
        int lineCount = script.Count(c => c == '\n') + 1;
        var statsText = new TextBlock
        {
            Text = $"{lineCount} 行 · {script.Length} 字 · 确认后才会执行",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")),
        };
        Grid.SetColumn(statsText, 0);
        statusGrid.Children.Add(statsText);

        var buttonStack = new StackPanel { Orientation = Orientation.Horizontal };

        var copyBtn = new Button
        {
            Content = "复制",
            Width = 80, Height = 32, FontSize = 13,
            Margin = new Thickness(0, 0, 10, 0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
            BorderThickness = new Thickness(0),
        };
        copyBtn.Click += (_, _) =>
        {
            // Clipboard errors, such as another process holding it, are swallowed, so the click
            // then silently does nothing.
            try { Clipboard.SetText(script); } catch (Exception) { }
        };
        buttonStack.Children.Add(copyBtn);

        var closeBtn = new Button
        {
            Content = "关闭",
            Width = 90, Height = 32, FontSize = 13, FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
        };
        // Closes without setting any result.
        closeBtn.Click += (_, _) => Close();
        buttonStack.Children.Add(closeBtn);

        Grid.SetColumn(buttonStack, 1);
        statusGrid.Children.Add(buttonStack);

        statusBar.Child = statusGrid;
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);

        // 滚动区：代码文本框
        var textBox = new TextBox
        {
            Text = script,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            AcceptsReturn = true,
            FontFamily = new FontFamily("Consolas, Cascadia Code, monospace"),
            FontSize = 13,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0D1117")),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C9D1D9")),
            Padding = new Thickness(14, 12, 14, 12),
        };
        root.Children.Add(textBox);

        Content = root;
    }
}
