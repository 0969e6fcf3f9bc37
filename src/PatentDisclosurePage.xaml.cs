/*
 * Runs an AI agent through the patent-disclosure skill over a user-chosen project folder and
 * streams the Markdown it writes into an embedded WebView2 page. StartWorkflow_Click checks the
 * folder, the skill and its dependencies, and the AI provider, then builds an AgentRuntime. On the
 * UI thread, each streamed chunk is added to _outputMarkdown, the whole text is re-rendered
 * through SetMarkdownContent, and UpdateStepsFromContent scans it to move the step list forward.
 * _cts links the Stop button to the running turn, and _webViewReady blocks all rendering until
 * InitializeWebViewAsync has loaded the page shell. Export converts the collected Markdown into a
 * .docx file.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class PatentDisclosurePage : UserControl
    {
        /// <summary>
        /// A new source is created for each run; StopWorkflow_Click cancels it, and the token is
        /// passed into RunTurnAsync.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _isRunning;
        /// <summary>
        /// Highest step index guessed from the streamed text. It is reset to 0 at the start of a
        /// run and only rises during the run, because UpdateStepsFromContent takes Math.Max.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Set only after the HTML shell has been handed to the WebView. If initialization throws,
        /// it stays false, and every later SetMarkdownContent call returns at once.
        /// </summary>
        private bool _webViewReady;

        /// <summary>
        /// Full text of the latest run. It decides whether Export is enabled and is what the export
        /// writes, so after a cancel or an error it still holds the chunks that arrived.
        /// </summary>
        private string _outputMarkdown = "";

        /// <summary>
        /// Filled by InitSteps with eight entries, indexes 0 to 7; UpdateStep drops any index
        /// outside that range.
        /// </summary>
        private readonly ObservableCollection<StepItem> _steps = new();
        private readonly ObservableCollection<ToolLogEntry> _toolLogs = new();

        public PatentDisclosurePage()
        {
            InitializeComponent();
            // Sources are bound before InitSteps fills _steps, so the added entries show through
            // the observable collection.
            StepsItemsControl.ItemsSource = _steps;
            ToolLogItemsControl.ItemsSource = _toolLogs;

            InitSteps();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// This async void handler cannot leak exceptions, because InitializeWebViewAsync catches
        /// everything itself.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await InitializeWebViewAsync();
        }

        // ==================== WebView2 初始化 ====================

        private async Task InitializeWebViewAsync()
        {
            try
            {
                var env = await App.GetOrCreateWebView2EnvironmentAsync();
                await OutputWebView.EnsureCoreWebView2Async(env);
                App.MapAssetsVirtualHost(OutputWebView.CoreWebView2);

                // The page's render(md) parses Markdown with marked (GFM on, single newlines
                // become line breaks). It then removes script, iframe, object, embed, link, meta,
                // base and form elements, every attribute starting with "on", and javascript: or
                // vbscript: URLs in link and source attributes, and replaces the content div.
                var html = """
<!DOCTYPE html>
<html><head><meta charset="utf-8">
<style>
  body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Microsoft YaHei', sans-serif;
         padding: 24px 28px; color: #333; line-height: 1.8; font-size: 14px; max-width: 100%; }
  pre { background: #f5f7fa; padding: 14px; border-radius: 6px; overflow-x: auto; line-height: 1.5; }
  code { background: #f0f0f0; padding: 2px 6px; border-radius: 3px; font-size: 13px; font-family: 'Consolas', 'Courier New', monospace; }
  pre code { background: none; padding: 0; }
  table { border-collapse: collapse; width: 100%; margin: 12px 0; }
  th, td { border: 1px solid #ddd; padding: 8px 12px; text-align: left; }
  th { background: #f5f7fa; font-weight: 600; }
  blockquote { border-left: 3px solid #7C3AED; padding-left: 14px; color: #666; margin: 12px 0; }
  h1, h2, h3 { color: #1a1a3e; margin-top: 20px; }
  h1 { font-size: 1.5em; border-bottom: 1px solid #eee; padding-bottom: 8px; }
  h2 { font-size: 1.25em; }
  h3 { font-size: 1.1em; }
  a { color: #7C3AED; }
  img { max-width: 100%; }
  ul, ol { padding-left: 24px; }
  li { margin: 4px 0; }
  hr { border: none; border-top: 1px solid #eee; margin: 20px 0; }
  p { margin: 8px 0; }
</style></head>
<body><div id="content"></div>
<script src="https://appassets.local/marked.min.js"></script>
<script>
  marked.setOptions({ breaks: true, gfm: true });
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
  function render(md) { document.getElementById('content').innerHTML = clean(marked.parse(md)); }
  function append(md) { document.getElementById('content').innerHTML = clean(marked.parse(md)); }
</script>
</body></html>
""";
                OutputWebView.NavigateToString(html);
                _webViewReady = true;
            }
            catch (Exception)
            {
                // WebView2 不可用 fallback
            }
        }

        // ==================== 渲染 Markdown ====================

        /// <summary>
        /// 将完整的 Markdown 内容一次性设置到 WebView2（用于最终渲染）
        /// </summary>
        private void SetMarkdownContent(string markdown)
        {
            // The text is placed inside a JavaScript template literal. Backslashes are doubled
            // first so the escapes added next are not doubled again, then backticks and $ are
            // escaped so the text cannot end the literal or start ${} interpolation. For example
            // a`b$c\d becomes a\`b\$c\\d.
            if (!_webViewReady || OutputWebView.CoreWebView2 == null) return;
            var escaped = markdown.Replace("\\", "\\\\").Replace("`", "\\`").Replace("$", "\\$");
            // The limit applies to the escaped text: anything longer is cut to its first 50000
            // characters and a note is added pointing to the export.
            if (escaped.Length > 50000)
                escaped = escaped[..50000] + "\n\n> *(内容过长，已截断。完整内容请导出查看)*";

            // The call is queued on the WebView's dispatcher and the script task is not awaited,
            // so an error inside render never reaches this code; the empty catch only covers a
            // synchronous throw.
            OutputWebView.Dispatcher.InvokeAsync(() =>
            {
                try { OutputWebView.CoreWebView2.ExecuteScriptAsync($"render(`{escaped}`);"); }
                catch { }
            });
        }

        // ==================== 步骤管理 ====================

        private void InitSteps()
        {
            // Eight entries, indexes 0 to 7. The progress bar values (up to 8) and the step
            // numbers in UpdateStepsFromContent depend on this order and count.
            var stepDefs = new[]
            {
                ("📥", "Step 1: 信息收集与边界确认"),
                ("🔍", "Step 2: 项目文档与代码扫描"),
                ("💡", "Step 3-4: 专利点挖掘与融合"),
                ("🔎", "Step 5: 国知局查新检索"),
                ("📝", "Step 6: 交底书预览确认"),
                ("✍\uFE0F", "Step 7: 交底书定稿成文"),
                ("✅", "Step 8: 内部自检完善"),
                ("📦", "导出交付 (.md + .docx)"),
            };

            // Clearing first means a repeat call rebuilds the list instead of adding duplicates.
            _steps.Clear();
            foreach (var (icon, label) in stepDefs)
            {
                _steps.Add(new StepItem
                {
                    Icon = icon,
                    Label = label,
                    IsActive = false,
                    Status = ""
                });
            }
        }

        // ==================== 返回导航 ====================

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }

        // ==================== 浏览项目 ====================

        private void BrowseProject_Click(object sender, RoutedEventArgs e)
        {
            // A WinForms folder dialog is used from WPF; the path box changes only when the user
            // confirms with OK.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择项目目录（包含设计文档和代码的文件夹）",
                ShowNewFolderButton = false
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ProjectPathBox.Text = dialog.SelectedPath;
            }
        }

        // ==================== 开始工作流 ====================

        private async void StartWorkflow_Click(object sender, RoutedEventArgs e)
        {
            var projectPath = ProjectPathBox.Text.Trim();
            var techTheme = TechThemeBox.Text.Trim();

            // 校验输入
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                MessageBox.Show("请先选择项目目录路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each check below shows a message and returns before any UI state changes, so a
            // rejected start leaves the page as it was.
            if (!Directory.Exists(projectPath))
            {
                MessageBox.Show("项目目录不存在，请检查路径。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // ---- 技能检查：确认 patent-disclosure 技能已安装且依赖就绪 ----
            var skill = SkillRegistry.FindAgentSkill("patent-disclosure");
            // When the skill is not found, built-in skills are re-extracted with force and
            // installed skills are reloaded once before the second lookup.
            if (skill == null)
            {
                // 尝试重新加载已安装技能（可能启动时未识别到）
                SkillRegistry.EnsureBuiltInSkillsExtracted(force: true);
                SkillRegistry.LoadInstalledSkills();
                skill = SkillRegistry.FindAgentSkill("patent-disclosure");
            }

            if (skill == null)
            {
                MessageBox.Show(
                    "未找到专利交底书技能文件。\n\n" +
                    "请在「技能与Python服务管理」页面中确认技能已安装。",
                    "技能未就绪", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 检查依赖安装状态
            if (skill.InstallState != SkillInstallState.Installed)
            {
                // The message lists only the dependencies the manifest declares. Yes opens the
                // python_service page; either answer stops the run.
                if (MessageBox.Show(
                        "专利交底书技能尚未安装依赖。\n\n" +
                        "该技能需要以下环境：\n" +
                        (skill.Dependencies.PythonRequirementsFiles.Count > 0 ? "• Python 依赖包 (pip install)\n" : "") +
                        (skill.Dependencies.RequiresNodeJs ? "• Node.js 运行时 + npm 包\n" : "") +
                        (skill.Dependencies.RequiresPlaywright ? "• Playwright Chromium 浏览器\n" : "") +
                        "\n是否现在前往安装？",
                        "技能依赖未安装", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Services.FeatureNavigationService.NavigateTo("python_service");
                }
                return;
            }

            // 创建 AI provider
            var provider = AiProviderFactory.Default;
            if (provider == null)
            {
                MessageBox.Show("请先在 API 设置页面配置 AI 服务。", "未配置 AI",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 开始运行
            _isRunning = true;
            // All UI reset happens before the try, so the finally block below always puts the
            // buttons back, even if the first step throws.
            _cts = new CancellationTokenSource();
            StartWorkflowBtn.Visibility = Visibility.Collapsed;
            StopWorkflowBtn.Visibility = Visibility.Visible;
            ExportBtn.IsEnabled = false;
            ProgressInfo.Visibility = Visibility.Visible;
            EmptyHintPanel.Visibility = Visibility.Collapsed;
            OutputWebView.Visibility = Visibility.Collapsed;
            StepProgressBar.Value = 0;
            _currentStep = 0;
            _outputMarkdown = "";
            _toolLogs.Clear();
            ResetSteps();

            try
            {
                // The returned skill context becomes the system prompt, followed by the tool-usage
                // rules in extra.
                var activationSkillContext = SkillRegistry.ActivateSkill("patent-disclosure");
                ProgressInfoText.Text = "正在初始化 Agent 工作流...";

                // 启用文件工具：设置项目目录为允许的根路径
                FileSystemReadTools.AllowedRootPath = projectPath;

                // 注入工具使用规则：引导 AI 正确使用工具
                var extra = @"
## 工具使用规则
### 项目文件访问（fs_* 工具）
- **fs_glob** — 按模式搜索项目文件：fs_glob(pattern=""**/*.cs"") 或 fs_glob(pattern=""*.md"")
- **fs_read** — 读取项目文件：fs_read(filepath=""docs/design.md"")
- **fs_grep** — 搜索文件内容：fs_grep(pattern=""专利点"", glob=""*.md"")
- 工作流第一步先用 fs_glob 扫描项目结构，再用 fs_read 读取关键文档

### 文件操作（fs_* 工具）
- 交底书各步骤产物写入工作区（fs_write）
- 修改已有内容：用 fs_write 覆盖或 fs_section(append模式) 更新章节
- 不要重复创建同名文件

### 外部搜索
- web_search 用于国知局查新和现有技术检索

### Token 节省策略（重要）
- 每完成一个步骤，立即将中间产物写入文件，后续步骤用 fs_read 引用
- 不要把所有分析内容堆在对话里，文件摘要控制在 500 字以内
- fs_read 读取文件时用 max_chars 参数限制字符数（如 max_chars=3000）
- 分步执行：扫描→挖掘→查新→撰写→自检，每步完成后再进入下一步";

                // 构建用户消息
                var userMessage = new StringBuilder();
                userMessage.AppendLine("请按照专利交底书技能流程，为以下项目生成技术交底书：");
                userMessage.AppendLine($"- 项目路径: {projectPath}");
                // The theme line is added only when the user typed one.
                if (!string.IsNullOrWhiteSpace(techTheme))
                    userMessage.AppendLine($"- 技术主题: {techTheme}");
                userMessage.AppendLine();
                userMessage.AppendLine("请严格按照 SKILL.md 中定义的步骤执行完整流程。");
                userMessage.AppendLine("第一步先用 fs_glob 扫描项目结构，然后逐步读取关键文件进行分析。");

                // 构建工具集
                var tools = ChatAgentToolService.GetToolDefinitions()
                    .Where(t => t.Function?.Name != "run_python")
                    .ToList();
                var permissionPolicy = new PermissionPolicy(PermissionLevel.FullAccess);

                // The using block closes the activity scope even when the run throws or is
                // cancelled.
                using (AgentActivity.BeginTurn())
                {
                    var runtime = new AgentRuntime(
                        provider,
                        tools,
                        toolExecutor: async (name, input, ct) =>
                        {
                            // Each tool call the agent makes is passed to ChatAgentToolService
                            // with the same provider and the runtime's cancellation token.
                            return await ChatAgentToolService.ExecuteAsync(name, input, provider, ct);
                        },
                        permissionPolicy: permissionPolicy);

                    // These limits and thresholds go to AgentRuntime as they are; how they apply
                    // is decided inside the runtime.
                    runtime.MaxIterations = 50;
                    runtime.MaxBudgetTokens = 800000;
                    runtime.CompactTokenThreshold = 80000;
                    runtime.ResumeTokenThreshold = 160000;
                    runtime.MaxTokensPerRound = 8000;
                    runtime.Temperature = 0.3;

                    runtime.AddSystemPrompt(activationSkillContext + extra);

                    // The tool set is narrowed only when the manifest lists at least one allowed
                    // tool; a null or empty list leaves the full filtered set.
                    if (skill.Manifest.AllowedTools is { Length: > 0 } allowedTools)
                    {
                        runtime.SetActiveSkillTools(allowedTools);
                    }

                    // The turn runs inside Task.Run, so this event may fire off the UI thread.
                    // Internal "tool:event:" statuses are dropped before the UI work is passed to
                    // the Dispatcher.
                    runtime.OnToolStatus += (status) =>
                    {
                        // 跳过 agent 内部事件
                        if (status.StartsWith("tool:event:")) return;
                        Dispatcher.Invoke(() =>
                        {
                            ProgressInfoText.Text = status;
                            _toolLogs.Add(new ToolLogEntry { Message = status, Time = DateTime.Now });
                            ToolLogScrollViewer.ScrollToEnd();
                        });
                    };

                    // The token is captured here, on the UI thread, before the turn moves to the
                    // thread pool.
                    var cancellationToken = _cts.Token;

                    // 标记第一步开始
                    UpdateStep(0, true, "进行中...");
                    StepProgressBar.Value = 1;
                    ProgressInfoText.Text = "Agent 工作流启动，正在执行 Step 1...";

                    // 实时流式输出：AI 生成时直接渲染到 WebView
                    var outputBuilder = new StringBuilder();
                    // Task.Run keeps the agent loop off the UI thread. The await then resumes on
                    // the UI thread, which lets the lines after it set controls directly.
                    var result = await Task.Run(async () =>
                    {
                        return await runtime.RunTurnAsync(
                            userMessage.ToString(),
                            onChunk: (chunk) =>
                            {
                                // 每收到一个 chunk 就实时渲染到 WebView
                                Dispatcher.Invoke(() =>
                                {
                                    outputBuilder.Append(chunk);
                                    var currentText = outputBuilder.ToString();
                                    _outputMarkdown = currentText;

                                    // 实时渲染到 WebView
                                    if (_webViewReady)
                                    {
                                        EmptyHintPanel.Visibility = Visibility.Collapsed;
                                        OutputWebView.Visibility = Visibility.Visible;
                                        // Each chunk re-renders the whole text so far, so the work
                                        // grows with the output: chunks of 10, 10 and 10
                                        // characters render 10, 20, then 30 characters.
                                        SetMarkdownContent(currentText);
                                    }

                                    // 实时更新步骤状态
                                    UpdateStepsFromContent(currentText);

                                    // 更新进度信息显示已生成长度
                                    ProgressInfoText.Text = $"生成中...（{currentText.Length} 字符）";
                                });
                            },
                            onReasoningChunk: null,
                            ct: cancellationToken);
                    });

                    // The final text is read again from the builder, after the last Invoke has
                    // finished.
                    _outputMarkdown = outputBuilder.ToString();

                    // Output that is only whitespace counts as empty: no final render, and the
                    // steps are not marked complete.
                    if (!string.IsNullOrWhiteSpace(_outputMarkdown))
                    {
                        EmptyHintPanel.Visibility = Visibility.Collapsed;
                        OutputWebView.Visibility = Visibility.Visible;
                        SetMarkdownContent(_outputMarkdown);
                        UpdateAllStepsComplete("完成");

                        var resultMsg = $"交底书生成完成！共 {_outputMarkdown.Length} 字符，{result.ToolCallRecords.Count} 次工具调用，{result.Iterations} 轮迭代。";
                        // The runtime's truncation hint is shown when present; otherwise the
                        // truncation reason is passed through AiErrorPresenter.Friendly.
                        if (result.WasTruncated)
                            resultMsg += $" (截断原因: {(string.IsNullOrWhiteSpace(result.TruncationHint) ? AiErrorPresenter.Friendly(result.TruncationReason) : result.TruncationHint)})";
                        ProgressInfoText.Text = resultMsg;
                        StepProgressBar.Value = 8;
                        ExportBtn.IsEnabled = true;

                        _toolLogs.Add(new ToolLogEntry
                        {
                            Message = $"✅ 完成 — {result.ToolCallRecords.Count} 次工具调用, {result.TotalTokens} tokens",
                            Time = DateTime.Now
                        });
                    }
                    else
                    {
                        ProgressInfoText.Text = "AI 返回内容为空，请重试。";
                        _toolLogs.Add(new ToolLogEntry
                        {
                            Message = "⚠\uFE0F 返回内容为空",
                            Time = DateTime.Now
                        });
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // On cancel, _outputMarkdown keeps the text streamed before it, so finally can
                // still enable Export.
                ProgressInfoText.Text = "操作已取消";
                _toolLogs.Add(new ToolLogEntry { Message = "⏹ 用户取消", Time = DateTime.Now });
            }
            catch (Exception ex)
            {
                // The error is shown three times: in the progress line, in the tool log, and in a
                // dialog.
                ProgressInfoText.Text = "处理出错: " + AiErrorPresenter.Friendly(ex.Message);
                _toolLogs.Add(new ToolLogEntry { Message = "❌ 错误: " + AiErrorPresenter.Friendly(ex.Message), Time = DateTime.Now });
                MessageBox.Show("生成交底书时出错: " + AiErrorPresenter.Friendly(ex.Message), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, cancel or error: it restores Start and Stop, and enables Export
                // whenever any text was collected.
                _isRunning = false;
                StartWorkflowBtn.Visibility = Visibility.Visible;
                StopWorkflowBtn.Visibility = Visibility.Collapsed;
                if (!string.IsNullOrEmpty(_outputMarkdown))
                    ExportBtn.IsEnabled = true;
            }
        }

        // ==================== 实时更新步骤 ====================

        private void UpdateStepsFromContent(string text)
        {
            // The whole text so far is checked on every chunk, and each matched keyword group
            // raises newStep to at least its value. A keyword from a later group can appear early:
            // text containing "专利点" and "查新" gives 3 even if no step 1 keyword matched.
            var newStep = _currentStep;

            if (text.Contains("Step 1") || text.Contains("项目扫描") || text.Contains("intake"))
                newStep = Math.Max(newStep, 1);
            if (text.Contains("专利点") || text.Contains("候选") || text.Contains("patent point"))
                newStep = Math.Max(newStep, 2);
            if (text.Contains("查新") || text.Contains("现有技术") || text.Contains("prior art") || text.Contains("公布公告"))
                newStep = Math.Max(newStep, 3);
            if (text.Contains("预览") || text.Contains("preview") || text.Contains("确认"))
                newStep = Math.Max(newStep, 4);
            if (text.Contains("交底书") || text.Contains("disclosure_builder") || text.Contains("脱敏"))
                newStep = Math.Max(newStep, 5);
            if (text.Contains("自检") || text.Contains("self_check") || text.Contains("逻辑闭环"))
                newStep = Math.Max(newStep, 6);

            // For newStep 3, indexes 0 and 1 get "✓", index 2 becomes active with "进行中...",
            // entries above it are left untouched, and the bar goes to min(3+1, 8) = 4.
            if (newStep != _currentStep)
            {
                _currentStep = newStep;
                for (int i = 0; i <= Math.Min(newStep, 7); i++)
                {
                    if (i < newStep - 1)
                        UpdateStep(i, false, "✓");
                    else if (i == newStep - 1)
                        UpdateStep(i, true, "进行中...");
                }
                StepProgressBar.Value = Math.Min(newStep + 1, 8);
            }
        }

        /// <summary>
        /// An index outside the range of _steps is ignored silently.
        /// </summary>
        private void UpdateStep(int index, bool isActive, string status)
        {
            if (index >= 0 && index < _steps.Count)
            {
                _steps[index].IsActive = isActive;
                _steps[index].Status = status;
            }
        }

        private void UpdateAllStepsComplete(string status)
        {
            // Every entry is set to inactive with "✓".
            for (int i = 0; i < _steps.Count; i++)
            {
                _steps[i].IsActive = false;
                _steps[i].Status = "✓";
            }
        }

        private void ResetSteps()
        {
            // Only the active flag and the status are cleared; icons and labels from InitSteps
            // stay.
            for (int i = 0; i < _steps.Count; i++)
            {
                _steps[i].IsActive = false;
                _steps[i].Status = "";
            }
        }

        // ==================== 停止工作流 ====================

        private void StopWorkflow_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional covers a click before any run. The running handler's catch and
            // finally restore the Start button.
            _cts?.Cancel();
            StopWorkflowBtn.Visibility = Visibility.Collapsed;
            ProgressInfoText.Text = "正在停止...";
        }

        // ==================== 导出 Word ====================

        private async void ExportToWord_Click(object sender, RoutedEventArgs e)
        {
            // A blank result returns without opening the save dialog.
            if (string.IsNullOrWhiteSpace(_outputMarkdown)) return;

            try
            {
                var saveDlg = new SaveFileDialog
                {
                    Title = "导出专利交底书",
                    Filter = "Word 文档 (*.docx)|*.docx",
                    FileName = $"专利交底书_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
                };

                if (saveDlg.ShowDialog() == true)
                {
                    await MarkdownToWordService.ExportMarkdownToWordAsync(
                        _outputMarkdown, saveDlg.FileName);

                    if (MessageBox.Show(
                        $"交底书已导出到：{saveDlg.FileName}\n\n是否打开文件？",
                        "导出成功", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // UseShellExecute opens the .docx with whatever application the system
                        // associates with it.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveDlg.FileName,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Dialog cancellation, conversion errors and failures to open the file all end up
                // in this dialog.
                MessageBox.Show("导出失败: " + MarkdownToWordService.ExplainFailure(ex), "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // ==================== UI 数据模型 ====================

    public class StepItem : INotifyPropertyChanged
    {
        private string _icon = "";
        private string _label = "";
        private bool _isActive;
        private string _status = "";

        /// <summary>
        /// Each setter raises PropertyChanged even when the value is the same, so the bound step
        /// list refreshes on every UpdateStep call.
        /// </summary>
        public string Icon { get => _icon; set { _icon = value; OnPropertyChanged(nameof(Icon)); } }
        public string Label { get => _label; set { _label = value; OnPropertyChanged(nameof(Label)); } }
        public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Callers pass nameof explicitly; CallerMemberName only supplies the name when the
        /// argument is left out.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Log rows are written once and never changed, so there is no change notification. TimeStr
    /// shows Time as 24-hour HH:mm:ss for binding.
    /// </summary>
    public class ToolLogEntry
    {
        public string Message { get; set; } = "";
        public DateTime Time { get; set; }
        public string TimeStr => Time.ToString("HH:mm:ss");
    }
}
