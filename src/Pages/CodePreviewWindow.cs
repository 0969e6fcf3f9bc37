/*
 * Read-only preview for text and code files. Open reads the file, shortens oversized text, and
 * shows a non-modal window that is owned by the main window when that window is visible. A read
 * failure shows a warning box and opens no window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AcademicPaperAssistant.Pages;

/// <summary>文本/代码文件的只读预览窗口（工作区文件树双击打开）。</summary>
public sealed class CodePreviewWindow : Window
{
    /// <summary>可在本窗口预览的扩展名（小写，含点）。</summary>
    public static readonly HashSet<string> PreviewableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".json", ".yaml", ".yml", ".xml", ".csv", ".tsv", ".log", ".ini", ".toml",
        ".py", ".r", ".m", ".js", ".ts", ".cs", ".java", ".c", ".cpp", ".h", ".go", ".rs", ".sh", ".ps1", ".bat",
        ".tex", ".bib", ".sql", ".html", ".htm", ".css"
    };

    /// <summary>超过该大小只显示开头部分。</summary>
    private const int MaxChars = 2_000_000;

    /// <summary>
    /// The constructor is private, so windows are created only through Open, which has already
    /// dealt with read errors.
    /// </summary>
    private CodePreviewWindow(string path, string text)
    {
        Title = System.IO.Path.GetFileName(path) + " — " + path;
        Width = 900;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // NoWrap together with auto scrollbars keeps long code lines on one line and lets them
        // scroll horizontally.
        Content = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Microsoft YaHei UI"),
            FontSize = 13,
            TextWrapping = TextWrapping.NoWrap,
            AcceptsReturn = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8)
        };
    }

    public static void Open(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
            // The limit counts UTF-16 characters, not bytes. Longer text is cut to its first
            // 2,000,000 characters, and a notice is appended.
            if (text.Length > MaxChars) text = text[..MaxChars] + "\n\n…（文件过大，仅显示开头部分）";
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法读取文件：" + ex.Message, "预览", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var window = new CodePreviewWindow(path, text);
        // The owner is set only when a visible main window exists, because an owner is what
        // CenterOwner centers on. Otherwise the window opens without an owner.
        if (Application.Current?.MainWindow is { IsVisible: true } owner) window.Owner = owner;
        window.Show();
    }
}
