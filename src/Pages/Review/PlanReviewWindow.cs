/*
 * Shows a review window for an implementation plan stored as a Markdown file and reports the
 * user's decision to a callback. When the window loads, it reads the file, parses it with
 * PlanDocument.FromMarkdown, builds a card for each step in the left column, sets a summary in the
 * top bar and renders the raw Markdown as HTML in a WebView2 on the right. Confirm, Cancel and
 * closing the window all lead to the callback through the shared _resultSent flag, so exactly one
 * ReviewPageResult is delivered. Closing the window without pressing a button counts as not
 * confirmed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent.Interaction;
using Microsoft.Web.WebView2.Wpf;

namespace AcademicPaperAssistant.Pages.Review;

/// <summary>
/// The whole window is built in code in the constructor. The plan content is filled in later, in
/// the Loaded handler.
/// </summary>
public class PlanReviewWindow : Window
{
    /// <summary>
    /// The file is only read when the window loads, so a missing or unreadable file has no effect
    /// on construction.
    /// </summary>
    private readonly string _planFilePath;
    /// <summary>
    /// Receives the user's decision. The _resultSent guard means it is invoked at most once per
    /// window.
    /// </summary>
    private readonly Action<ReviewPageResult> _onResult;
    /// <summary>
    /// Shared by SendResult and the Closing handler, so whichever runs first delivers the result
    /// and the other does nothing.
    /// </summary>
    private bool _resultSent;
    /// <summary>
    /// Kept as a field because its text is only known after the plan is parsed inside the Loaded
    /// handler.
    /// </summary>
    private readonly TextBlock _progressLabel;

    public PlanReviewWindow(string planFilePath, Action<ReviewPageResult> onResult)
    {
        _planFilePath = planFilePath;
        _onResult = onResult;

        Title = "实施计划审核";
        Width = 1050;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // CenterOwner positions the window relative to this owner, and it keeps the window above
        // the main window.
        Owner = Application.Current.MainWindow;
        MinWidth = 800;
        MinHeight = 500;

        // In a DockPanel the last child added fills the remaining space. The top and bottom bars
        // must therefore be docked before contentGrid is added.
        var mainGrid = new DockPanel();

        // Top toolbar
        var topBar = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F8")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12),
        };
        var toolbarStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        toolbarStack.Children.Add(new TextBlock { Text = "📋", FontSize = 18, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        toolbarStack.Children.Add(new TextBlock
        {
            Text = "实施计划审核",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // Starts empty and is filled with step, iteration and risk totals once the plan has
        // loaded.
        _progressLabel = new TextBlock
        {
            Text = "",
            FontSize = 12,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")),
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        toolbarStack.Children.Add(_progressLabel);
        topBar.Child = toolbarStack;
        DockPanel.SetDock(topBar, Dock.Top);
        mainGrid.Children.Add(topBar);

        // Bottom buttons
        var bottomBar = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFAFC")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10),
        };
        var btnStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };

        var cancelBtn = new Button
        {
            Content = "取消",
            Width = 90, Height = 34, FontSize = 13,
            Margin = new Thickness(0, 0, 10, 0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
            BorderThickness = new Thickness(0),
        };
        // Cancel reports Confirmed = false and then closes the window through SendResult.
        cancelBtn.Click += (_, _) => SendResult(new ReviewPageResult { Confirmed = false });
        btnStack.Children.Add(cancelBtn);

        var confirmBtn = new Button
        {
            Content = "✓ 确认执行",
            Width = 130, Height = 34, FontSize = 13, FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
        };
        // Confirm reports Confirmed = true. It is the only path that ever sends a positive result.
        confirmBtn.Click += (_, _) => SendResult(new ReviewPageResult { Confirmed = true });
        btnStack.Children.Add(confirmBtn);

        bottomBar.Child = btnStack;
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        mainGrid.Children.Add(bottomBar);

        // Content: left steps list, right Markdown preview
        var contentGrid = new Grid();
        // There are three columns: a fixed 320-pixel step list, a 5-pixel splitter, and a star
        // column that gives the preview all remaining width.
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var stepsScroll = new ScrollViewer
        {
            Margin = new Thickness(8, 8, 0, 8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var stepsStack = new StackPanel();
        stepsScroll.Content = stepsStack;
        Grid.SetColumn(stepsScroll, 0);
        contentGrid.Children.Add(stepsScroll);

        // Sits alone in the middle column, so dragging it trades width between the step list and
        // the preview.
        var splitter = new GridSplitter
        {
            Width = 5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Background = System.Windows.Media.Brushes.Transparent,
        };
        Grid.SetColumn(splitter, 1);
        contentGrid.Children.Add(splitter);

        var wv = new WebView2();
        Grid.SetColumn(wv, 2);
        contentGrid.Children.Add(wv);

        // Added last so it takes the space left between the top and bottom bars.
        mainGrid.Children.Add(contentGrid);
        Content = mainGrid;

        // Load content
        Loaded += async (_, _) =>
        {
            // Any exception from reading, parsing or WebView2 setup is caught by the empty catch.
            // Loading then stops, and whatever UI was already built stays as it is.
            try
            {
                var md = File.ReadAllText(_planFilePath);
                // The same md text is parsed here for the cards and later passed unchanged to
                // BuildPlanHtml for the preview.
                var plan = PlanDocument.FromMarkdown(md, "");

                // Build steps UI
                foreach (var step in plan.Steps)
                {
                    // Cards are appended in the order of plan.Steps. The risk and file summaries
                    // come after all steps.
                    var stepBorder = new Border
                    {
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF")),
                        BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E4E7ED")),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10),
                        Margin = new Thickness(0, 0, 0, 6),
                    };
                    var stepPanel = new StackPanel();
                    var headerStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    headerStack.Children.Add(new TextBlock
                    {
                        Text = step.StatusIcon,
                        FontSize = 14,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0),
                    });
                    headerStack.Children.Add(new TextBlock
                    {
                        Text = step.Title,
                        FontSize = 13, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
                    });
                    stepPanel.Children.Add(headerStack);

                    if (!string.IsNullOrEmpty(step.Description))
                    {
                        stepPanel.Children.Add(new TextBlock
                        {
                            Text = step.Description,
                            FontSize = 11,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666")),
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(20, 2, 0, 0),
                        });
                    }

                    var infoStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 4, 0, 0) };
                    // Only a positive estimate is shown. For example, 3 becomes "⏱ ~3轮", and 0
                    // adds nothing.
                    if (step.EstimatedIterations > 0)
                        infoStack.Children.Add(new TextBlock { Text = $"⏱ ~{step.EstimatedIterations}轮", FontSize = 10, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")) });
                    // Dependencies are joined with commas. For example, ["1","2"] becomes "🔗 1,
                    // 2". The leading spaces and left margin separate it from the previous item.
                    if (step.DependsOn.Length > 0)
                        infoStack.Children.Add(new TextBlock { Text = $"  🔗 {string.Join(", ", step.DependsOn)}", FontSize = 10, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")), Margin = new Thickness(8, 0, 0, 0) });
                    if (step.ToolsNeeded.Length > 0)
                        infoStack.Children.Add(new TextBlock { Text = $"  🔧 {string.Join(", ", step.ToolsNeeded)}", FontSize = 10, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")), Margin = new Thickness(8, 0, 0, 0) });
                    // The row is added even when all three checks fail, which leaves an empty
                    // panel with only its top margin.
                    stepPanel.Children.Add(infoStack);

                    stepBorder.Child = stepPanel;
                    stepsStack.Children.Add(stepBorder);
                }

                // Risks and files
                if (plan.Risks.Count > 0)
                {
                    // Only the number of risks is shown here, not their text. The full risks
                    // appear in the Markdown preview.
                    var riskBorder = new Border
                    {
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF9C4")),
                        BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9A825")),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10),
                        Margin = new Thickness(0, 4, 0, 6),
                    };
                    var riskText = new TextBlock
                    {
                        Text = $"⚠ 风险: {plan.Risks.Count} 项",
                        FontSize = 12, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#795548")),
                    };
                    riskBorder.Child = riskText;
                    stepsStack.Children.Add(riskBorder);
                }

                if (plan.FilesInvolved.Count > 0)
                {
                    var filesBorder = new Border
                    {
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F5E9")),
                        BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#66BB6A")),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10),
                        Margin = new Thickness(0, 0, 0, 6),
                    };
                    var filesText = new TextBlock
                    {
                        Text = $"📁 文件: {plan.FilesInvolved.Count} 个\n{string.Join("\n", plan.FilesInvolved.Select(f => $"  `{f}`"))}",
                        FontSize = 11,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2E7D32")),
                    };
                    filesBorder.Child = filesText;
                    stepsStack.Children.Add(filesBorder);
                }

                // Update progress
                _progressLabel.Text = $"{plan.Steps.Count} 步骤 | 预估 {plan.EstimatedTotalIterations} 轮 | {plan.Risks.Count} 风险";

                // WebView2 Markdown preview
                await wv.EnsureCoreWebView2Async(App.WebView2Environment);
                // The preview is built from the raw file text, not from the parsed plan. It
                // therefore shows the document exactly as written. The core was initialized just
                // before with the app-wide environment, which NavigateToString requires.
                var html = BuildPlanHtml(md);
                // The page loads its Markdown parser from remote script URLs. If they cannot be
                // fetched, marked is undefined, the inline script fails, and the content div stays
                // empty.
                wv.NavigateToString(html);
            }
            catch { }
        };

        // Covers closing by the title bar or keyboard. If no button has sent a result, a cancel is
        // reported so the caller is never left waiting.
        Closing += (_, _) =>
        {
            if (!_resultSent)
            {
                _resultSent = true;
                // The flag is set before the callback, so anything the callback triggers cannot
                // re-enter and report again.
                _onResult(new ReviewPageResult { Confirmed = false });
            }
        };
    }

    /// <summary>
    /// Sets the flag, notifies the caller, then closes. Close raises Closing, which sees the flag
    /// already set and skips its own cancel, so the caller gets one result, not two.
    /// </summary>
    private void SendResult(ReviewPageResult result)
    {
        if (_resultSent) return;
        _resultSent = true;
        _onResult(result);
        Close();
    }

    /// <summary>
    /// Builds a self-contained HTML page that converts Markdown to HTML in the browser with marked.
    /// The $$ raw string makes only {{escaped}} an interpolation, so the single braces in the CSS
    /// and JavaScript stay literal. The inline clean function parses the generated HTML inside an
    /// inert template. It removes script, iframe, object, embed, link, meta, base and form
    /// elements, drops every on* attribute, and drops link attributes whose value starts with
    /// javascript: or vbscript:, before inserting the result into the content div.
    /// </summary>
    private static string BuildPlanHtml(string md)
    {
        // Serializing the string gives a double-quoted JavaScript string literal with quotes,
        // backslashes and control characters escaped. By default System.Text.Json also escapes <
        // and >, so text such as </script> in the Markdown cannot end the script block early.
        var escaped = JsonSerializer.Serialize(md);
        return $$"""
            <!DOCTYPE html><html><head><meta charset='utf-8'>
            <link rel='stylesheet' href='https://cdnjs.cloudflare.com/ajax/libs/highlight.js/11.9.0/styles/github-dark.min.css'>
            <script src='https://cdnjs.cloudflare.com/ajax/libs/highlight.js/11.9.0/highlight.min.js'></script>
            <script src='https://cdnjs.cloudflare.com/ajax/libs/marked/12.0.0/marked.min.js'></script>
            <style>
            *{margin:0;padding:0} body{background:#0D1117;color:#C9D1D9;font-family:'Microsoft YaHei',sans-serif;font-size:14px;line-height:1.8;padding:24px}
            h1{color:#58A6FF;font-size:22px;border-bottom:1px solid #30363D;padding-bottom:8px;margin:0 0 12px 0}
            h2{color:#58A6FF;font-size:18px;margin:16px 0 8px}
            h3{color:#58A6FF;font-size:15px;margin:12px 0 6px}
            code{font-family:'Cascadia Code',Consolas,monospace;background:#161B22;padding:2px 6px;border-radius:3px;font-size:13px}
            pre{background:#161B22;padding:16px;border-radius:8px;overflow-x:auto;margin:8px 0}
            pre code{background:none;padding:0}
            ul,ol{padding-left:24px} li{margin:4px 0}
            blockquote{border-left:3px solid #58A6FF;padding:8px 16px;margin:8px 0;color:#8B949E;background:#161B22}
            table{border-collapse:collapse;width:100%;margin:8px 0}
            th,td{border:1px solid #30363D;padding:6px 12px;text-align:left}
            th{background:#161B22;font-weight:600}
            ::-webkit-scrollbar{width:8px} ::-webkit-scrollbar-track{background:#161B22} ::-webkit-scrollbar-thumb{background:#30363D;border-radius:4px}
            </style></head><body>
            <div id='content'></div>
            <script>
            function clean(html) {
              const t = document.createElement('template');
              t.innerHTML = html;
              t.content.querySelectorAll('script,iframe,object,embed,link,meta,base,form').forEach(n => n.remove());
              t.content.querySelectorAll('*').forEach(el => {
                for (const a of [...el.attributes]) {
                  const n = a.name.toLowerCase();
                  if (n.startsWith('on') || (['href','src','xlink:href','action','formaction'].includes(n) && /^\s*(javascript|vbscript):/i.test(a.value)))
                    el.removeAttribute(a.name);
                }
              });
              return t.innerHTML;
            }
            document.getElementById('content').innerHTML = clean(marked.parse({{escaped}}));
            </script>
            </body></html>
            """;
    }
}
