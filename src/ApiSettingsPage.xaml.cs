/*
 * Backs a settings page where the user picks between the platform-hosted model source and their
 * own model services. It also shows what this machine can run and detects local inference
 * services, then registers and activates them. An `ApiSettings` object loaded from storage is the
 * shared state: each action edits it, calls `Save`, then `App.ReapplyProvidersAsync`, and then
 * re-renders through `RenderMode`. The service list is rebuilt from that object as `ProviderRow`
 * wrappers, and the edit panel is filled from whichever `ProviderConfig` is selected. Hardware
 * detection, port scanning and deep capability probing run asynchronously, and their results are
 * rendered back on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.LocalModel;

namespace AcademicPaperAssistant
{
    public partial class ApiSettingsPage : UserControl
    {
        /// <summary>
        /// Working copy of the saved settings. Several handlers replace it with a fresh
        /// `ApiSettings.Load()`, so code that keeps a reference across an await may end up holding
        /// an older object.
        /// </summary>
        private ApiSettings _settings = new ApiSettings();
        /// <summary>
        /// View-model rows rebuilt by `RefreshCustomProviders`. It is the list control's
        /// `ItemsSource` and is also where `UpdateRowMarks` and the local-service count read from.
        /// </summary>
        private List<ProviderRow> _rows = new();

        // ★ 教程地址：集中一处，官网改了路径只改这一行。
        private const string TutorialUrl = "http://www.tutorial.example/index/local_model/index.html";

        /// <summary>
        /// True while a manual endpoint probe runs; it stops a second probe and keeps protocol
        /// changes from resetting the probe button mid-run.
        /// </summary>
        private bool _probing;
        /// <summary>
        /// Config currently shown in the edit panel, or null when the panel is hidden. Its `Id` is
        /// used to restore the selection after the list is rebuilt.
        /// </summary>
        private ProviderConfig? _editingCustom;
        /// <summary>
        /// Set while the list's `ItemsSource` is swapped, so that `SelectionChanged` ignores the
        /// selection churn this causes.
        /// </summary>
        private bool _customLoading;

        /// <summary>
        /// Stays null until background hardware detection finishes; `RenderLocalMachine` shows a
        /// "detecting" state while it is null.
        /// </summary>
        private LocalMachineInfo? _machine;
        /// <summary>
        /// Re-entrancy guard for the detect-local-services button.
        /// </summary>
        private bool _detecting;
        /// <summary>
        /// Result of the latest port scan, starting empty so `DescribeBlocked` and the deep probe
        /// can read it before any scan has run.
        /// </summary>
        private LocalScanResult _detected = new LocalScanResult();

        /// <summary>一行服务：在 ProviderConfig 之上叠加当前模式下的状态标记，不写回配置。</summary>
        private sealed class ProviderRow : System.ComponentModel.INotifyPropertyChanged
        {
            public ProviderConfig Config { get; }
            public string Name => string.IsNullOrWhiteSpace(Config.DisplayName) ? "未命名服务" : Config.DisplayName;
            public bool IsLocal => Config.IsLoopbackEndpoint;
            public bool IsRemote => !Config.IsLoopbackEndpoint;
            public bool IsDisabled => !Config.IsEnabled;

            private bool _isCurrent;
            public bool IsCurrent
            {
                get => _isCurrent;
                // Raises a change only when the value actually flips, so repeated `UpdateRowMarks`
                // passes don't trigger needless rebinding.
                set { if (_isCurrent != value) { _isCurrent = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsCurrent))); } }
            }

            /// <summary>
            /// One-line description built live from `Config`. For example, a URL with the OpenAI
            /// protocol, model "m1", no context size and only vision support gives "url · OpenAI 兼容
            /// · m1 · 上下文未知(按8192) · 图片".
            /// </summary>
            public string Summary
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(Config.BaseUrl)) return "未填写服务地址，保存后才能连接";
                    var proto = Config.Protocol == ApiProtocolType.Anthropic ? "Anthropic" : "OpenAI 兼容";
                    var model = string.IsNullOrWhiteSpace(Config.SelectedModel) ? "模型待填写" : Config.SelectedModel;
                    var ctx = Config.MaxContextTokens > 0 ? $"上下文 {Config.MaxContextTokens}" : "上下文未知(按8192)";
                    var caps = new List<string>();
                    if (Config.SupportsToolCall) caps.Add("工具");
                    if (Config.SupportsVision) caps.Add("图片");
                    if (Config.SupportsThinking) caps.Add("思考");
                    return $"{Config.BaseUrl} · {proto} · {model} · {ctx} · {(caps.Count > 0 ? string.Join("/", caps) : "无附加能力")}";
                }
            }

            public ProviderRow(ProviderConfig cfg) { Config = cfg; }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// The other properties are derived from `Config`, which can be edited in place, so
            /// this raises a change for every one of them to make bound text pick up the new
            /// values.
            /// </summary>
            public void Refresh()
            {
                foreach (var n in new[] { nameof(Name), nameof(IsLocal), nameof(IsRemote), nameof(IsDisabled), nameof(Summary) })
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }

        public ApiSettingsPage()
        {
            InitializeComponent();
            // Settings are loaded on `Loaded` rather than in the constructor. That way the
            // synchronization context captured in `InitLocalBlock` is the UI one and the named
            // controls exist.
            Loaded += (_, _) => { LoadSettings(); };
        }

        private void LoadSettings()
        {
            // Order matters here: the rows must exist before `RenderMode` counts local rows and
            // marks the current one.
            _settings = ApiSettings.Load();
            RefreshCustomProviders();
            InitLocalBlock();
            RenderMode();
        }

        // =========================================================
        // ★ 引导：本机配置识别 + 教程入口
        //
        // 原则：不替代教程，只告诉用户这台电脑现在能跑什么、
        // 下一步点哪里。
        // =========================================================

        private void InitLocalBlock()
        {
            // Renders the "detecting" placeholder immediately, because `_machine` is still null at
            // this point.
            RenderLocalMachine();
            // 本机探测放后台线程，回 UI 再渲染。
            System.Threading.Tasks.Task.Run(() =>
            {
                // Any detection exception becomes a null result, so the continuation always runs
                // and never sees a faulted task.
                try { return LocalMachineProbe.Detect(); } catch { return null!; }
            }).ContinueWith(t =>
            {
                // A null result is replaced with a default `LocalMachineInfo`, so the page stops
                // showing "detecting" and falls back to the "unknown" labels.
                _machine = t.Result ?? new LocalMachineInfo();
                // The continuation is scheduled on the captured UI context. It re-renders the
                // hardware line and then the whole mode, since the local block depends on the same
                // state.
                Dispatcher.Invoke(() => { RenderLocalMachine(); RenderMode(); });
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RenderLocalMachine()
        {
            // Local copy of the field, so the null check and every later read use the same object.
            var m = _machine;
            if (m == null)
            {
                LocalMachineText.Text = "本机配置：检测中…";
                LocalTierText.Text = "";
                LocalFitPanel.Visibility = Visibility.Collapsed;
                return;
            }

            var parts = new List<string>();
            parts.Add(m.TotalRamGiB > 0 ? $"内存 {m.TotalRamGiB} GB" : "内存 未知");
            // A GPU name is shown with its CUDA tag only when the backend is `Cuda12` and a name
            // exists; otherwise the text says inference falls back to CPU.
            parts.Add(m.Backend == LocalBackend.Cuda12 && !string.IsNullOrWhiteSpace(m.GpuName)
                ? $"显卡 {m.GpuName}（CUDA {m.CudaTag}）"
                : "显卡 " + (string.IsNullOrWhiteSpace(m.GpuName) ? "未检出" : m.GpuName) + " → CPU 推理");
            parts.Add(m.FreeDiskBytes > 0 ? "可用磁盘 " + LocalModelFormat.Size(m.FreeDiskBytes) : "磁盘 未知");
            parts.Add($"建议上下文 {m.SuggestedContextTokens()}");
            LocalMachineText.Text = "本机配置：" + string.Join(" · ", parts);

            // 只是这台电脑「建议」的档位，不替用户选模型。
            var recommended = LocalModelProfile.RecommendFor(m);
            LocalTierText.Text = $"按本机配置，教程建议选 {recommended.DisplayName}"
                               + $"：{recommended.Description}";

            // ★ 模型是否装得下 —— 只提示，请用户自己选大小。
            var fit = LocalFitAssessor.Assess(recommended, m, m.SuggestedContextTokens());
            // A comfortable fit needs no warning, so the panel is hidden and the colouring below
            // is skipped.
            if (fit.Level == LocalFitLevel.Comfortable)
            {
                LocalFitPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // `RamTooSmall` gets the stronger error palette. Every other non-comfortable level
            // shares the milder warning palette.
            var hard = fit.Level == LocalFitLevel.RamTooSmall;
            LocalFitPanel.Background = Brush(hard ? "#FEF2F2" : "#FFFBEB");
            LocalFitPanel.BorderBrush = Brush(hard ? "#FECACA" : "#FDE68A");
            LocalFitText.Foreground = Brush(hard ? "#B91C1C" : "#92400E");
            LocalFitAdvice.Foreground = Brush(hard ? "#DC2626" : "#B45309");
            LocalFitText.Text = fit.Headline;
            LocalFitAdvice.Text = fit.Advice;
            LocalFitPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// ★ 本机服务区块：说明当前是否在用本机服务、已登记几个，以及端口被占时怎么办。
        /// </summary>
        private void RenderLocalBlock()
        {
            // In platform mode there is no active custom provider, so the first branch below only
            // runs in custom mode with a loopback endpoint.
            var active = _settings.IsCustomMode ? _settings.GetActiveCustomProvider() : null;
            var localCount = _rows.Count(r => r.IsLocal);

            // Three cases, checked in order: an active local service is in use; local services are
            // registered but inactive; or there are none, in which case the blocked-port
            // explanation from the last scan is shown.
            if (active != null && active.IsLoopbackEndpoint)
            {
                var model = string.IsNullOrWhiteSpace(active.SelectedModel) ? "待填写" : active.SelectedModel;
                var gap = active.SupportsToolCall ? "" :
                    " 该端点未探测到工具调用能力，联网检索/写文件/多步 Agent 类功能不可用，仅适合纯文本改写与摘要。";
                LocalBlockStatus.Text = $"正在使用本机服务 {active.BaseUrl}（模型 {model}）。"
                    + "本应用不代管它的启动与停止；服务跑在 8080/11434/1234 之外的端口时，"
                    + "用下方「＋ 新增服务」手填 http://127.0.0.1:端口/v1 即可。" + gap;
            }
            else if (localCount > 0)
            {
                LocalBlockStatus.Text = $"已登记 {localCount} 个本机服务，当前未启用。"
                    + "在「已配置的服务」里选中它并点「设为当前服务」即可切过去。";
            }
            else
            {
                LocalBlockStatus.Text = "还没有登记本机服务：" + DescribeBlocked()
                    + "端口不在 8080/11434/1234 时，直接「＋ 新增服务」填 http://127.0.0.1:端口/v1。";
            }
        }

        /// <summary>把「端口在监听但没连上」这几种结果说清楚 —— 用户不该误以为没装。</summary>
        private string DescribeBlocked()
        {
            // Before any scan, `_detected` is empty, so this "nothing listening" text is also what
            // shows on first load.
            if (_detected.Blocked.Count == 0) return "本机 8080/11434/1234 上没有任何服务在监听。";
            return "这些端口上有东西，但这轮没连上模型清单："
                 + string.Join("；", _detected.Blocked.Select(DescribeBlockedPort)) + "。";
        }

        /// <summary>
        /// Maps the scan's reason codes to advice. Any code other than "needs-key" or "no-answer"
        /// falls into the final "not an OpenAI-compatible interface" case.
        /// </summary>
        private static string DescribeBlockedPort(LocalScanBlockedPort b) => b.Reason switch
        {
            "needs-key" => b.Text + " 要求密钥（401/403，/health 能通说明服务是活的）：请用「＋ 新增服务」填地址和密钥",
            "no-answer" => b.Text + " 端口开着但几秒内没回应（本地模型正在生成时很常见，等它空闲再试）",
            _ => b.Text + " 在监听但不是 OpenAI 兼容接口（多半被本机其它程序占了，教程里给了换端口的写法）"
        };

        private void OpenTutorial_Click(object sender, RoutedEventArgs e) => OpenTutorial();

        private void OpenTutorial()
        {
            var url = TutorialUrl;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url, UseShellExecute = true
                });
            }
            catch
            {
                ShowStatus("warn", "无法打开浏览器，请手动访问：" + url);
            }
        }

        // =========================================================
        // ★ 检测本机服务 → 一键登记 → 一键启用（不要求用户理解端点/API Key/Model ID）
        // =========================================================

        private async void DetectLocal_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a detection is in flight, and the button is disabled as well.
            if (_detecting) return;
            _detecting = true;
            DetectLocalBtn.IsEnabled = false;
            DetectLocalBtn.Content = "⏳ 检测中…";
            try
            {
                await DetectLocalServicesAsync();
            }
            finally
            {
                // Restoring the flag and button in `finally` keeps the button usable even if the
                // scan throws.
                _detecting = false;
                DetectLocalBtn.IsEnabled = true;
                DetectLocalBtn.Content = "🔍 检测本机服务";
            }
        }

        private async System.Threading.Tasks.Task DetectLocalServicesAsync()
        {
            // The existing providers are passed in along with the scan. The result holds the
            // reachable services (`Found`) and the ports that answered but could not be used
            // (`Blocked`).
            _detected = await LocalServiceDiscovery.ScanAsync(_settings.Providers);
            var found = _detected.Found;
            // When nothing usable is found, the message changes depending on whether a previously
            // registered local service is still active, and the page re-renders so the local block
            // reflects the new blocked-port list.
            if (found.Count == 0)
            {
                var hasActiveLocal = _settings.IsCustomMode && _settings.GetActiveCustomProvider()?.IsLoopbackEndpoint == true;
                ShowStatus("warn", "没有检测到可用的本机推理服务。" + DescribeBlocked()
                    + (hasActiveLocal
                        ? " 你现在仍在用已登记的本机服务，不影响继续使用。"
                        : " 请先按教程部署并启动服务，再回来点「检测本机服务」。"));
                RenderMode();
                return;
            }

            // 登记检测到的第一个服务；只有一个时连「启用」一起做掉
            var candidate = found[0];
            // Only the first found service is registered. It is activated only when exactly one
            // was found, so with two or more the current mode and provider stay as they were.
            var registered = await SaveDetectedAsync(candidate, activate: found.Count == 1);

            if (found.Count > 1)
            {
                ShowStatus("success", $"检测到 {found.Count} 个本机服务，已登记进「已配置的服务」："
                    + string.Join("、", found.Select(c => c.DisplayName + "（" + c.BaseUrl + "）"))
                    + "。当前启用 " + registered.DisplayName + "，其余可在列表里切换。");
            }
            else
            {
                ShowStatus("success", $"已连接 {registered.DisplayName}（{registered.BaseUrl}）· 不消耗平台积分。");
            }

            // Reloads from storage because `SaveDetectedAsync` saved a separate loaded copy. The
            // list is then rebuilt from what was actually persisted.
            _settings = ApiSettings.Load();
            RefreshCustomProviders();
            RenderMode();

            // Fire-and-forget, started on the UI thread. Results come back through the Dispatcher
            // inside DeepProbeDetectedAsync, and any failure there is swallowed.
            _ = DeepProbeDetectedAsync(registered.Id);
        }

        private async System.Threading.Tasks.Task<ProviderConfig> SaveDetectedAsync(LocalServiceCandidate candidate, bool activate)
        {
            // Starts from the stored settings rather than the in-memory copy, so any unsaved
            // changes held only in `_settings` are dropped here.
            _settings = ApiSettings.Load();
            // Deduplicates by `BaseUrl`, ignoring case, and only among non-built-in providers.
            // Re-detecting the same endpoint updates that entry in place instead of adding a
            // duplicate.
            var existing = _settings.Providers.FirstOrDefault(p => string.Equals(p.BaseUrl, candidate.BaseUrl, StringComparison.OrdinalIgnoreCase) && !p.IsBuiltIn);
            // An existing entry keeps its `Id` and protocol; a new one gets the next free custom
            // id and the OpenAI-compatible protocol.
            var cfg = existing ?? new ProviderConfig { Id = NextCustomId(), Protocol = ApiProtocolType.OpenAiChat };
            cfg.DisplayName = candidate.DisplayName;
            cfg.BaseUrl = candidate.BaseUrl;
            cfg.ApiKey = cfg.ApiKey ?? "";
            cfg.IsBuiltIn = false;
            cfg.IsEnabled = true;
            cfg.AvailableModels = candidate.Models.ToList();
            // The first detected model wins. If the service reported none, the previously selected
            // model is kept, and failing that an empty string is used.
            cfg.SelectedModel = candidate.Models.FirstOrDefault() ?? cfg.SelectedModel ?? "";
            if (candidate.ContextTokens > 0) cfg.MaxContextTokens = candidate.ContextTokens;
            // Tool-call support is only defaulted on for new entries, so a value already corrected
            // by an earlier probe is not overwritten.
            if (existing == null) cfg.SupportsToolCall = true; // 新登记时先按支持处理，深度探测后会纠正

            if (existing == null) _settings.Providers.Add(cfg);
            // Activation switches to custom mode and makes this entry the default provider.
            // Without it the entry is registered but the current source is unchanged.
            if (activate)
            {
                _settings.KeySource = "custom";
                _settings.DefaultProviderId = cfg.Id;
            }
            // Saved before `ReapplyProvidersAsync`, so the reapply reads the new settings.
            _settings.Save();
            await App.ReapplyProvidersAsync();
            return cfg;
        }

        /// <summary>后台深度探测已登记服务的能力；探测到后保存并重载。</summary>
        private async System.Threading.Tasks.Task DeepProbeDetectedAsync(string providerId)
        {
            try
            {
                // Works on the page's own _settings, so probe results and the user's edits live in
                // one copy. The matching candidate is looked up in the latest scan by BaseUrl,
                // ignoring case.
                var settings = _settings;
                // If the provider was removed, or the scan has no candidate with the same
                // `BaseUrl`, the probe is abandoned silently.
                var cfg = settings.Providers.FirstOrDefault(p => p.Id == providerId);
                if (cfg == null) return;
                var candidate = _detected.Found.FirstOrDefault(c => string.Equals(c.BaseUrl, cfg.BaseUrl, StringComparison.OrdinalIgnoreCase));
                if (candidate == null) return;
                await LocalServiceDiscovery.EnrichAsync(candidate, cfg);
                // Marshals the save and re-render onto the UI thread. Because the lambda is an
                // async `Action`, the awaited dispatcher operation finishes at the lambda's first
                // await, not when the save and reapply finish.
                await Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        // Saves only when capabilities were actually probed and the page still
                        // holds the same settings object captured before the await. If `_settings`
                        // was reloaded in between, the stale copy is not written over it.
                        if (candidate.CapabilitiesProbed && ReferenceEquals(settings, _settings)) // 探测到能力才保存并重载
                        {
                            _settings.Save();
                            await App.ReapplyProvidersAsync();
                        }
                    }
                    finally { RenderMode(); } // 无论成功/失败都刷新，避免按钮永久锁死
                }));
            }
            catch (Exception) { /* 探测失败不影响已登记配置，下次可再检测 */ }
        }

        // =========================================================
        // 模式渲染
        // =========================================================

        private void RenderMode()
        {
            // The mode is taken from `KeySource` through `IsCustomMode`. Custom mode with no
            // active provider counts as custom for the toggle but not for the badge or card
            // highlight.
            var isCustom = _settings.IsCustomMode;
            var active = _settings.GetActiveCustomProvider();

            // 模式卡高亮
            var isPlatform = !isCustom;
            var isCustomActive = isCustom && active != null;

            PlatformBadge.Visibility = isPlatform ? Visibility.Visible : Visibility.Collapsed;
            CustomBadge.Visibility = isCustomActive ? Visibility.Visible : Visibility.Collapsed;

            HighlightCard(PlatformCard, isPlatform ? "#059669" : "#E5E7EB", isPlatform ? "#F0FDF4" : "#FFFFFF");
            HighlightCard(CustomCard, isCustomActive ? "#B45309" : "#E5E7EB", isCustomActive ? "#FFFBEB" : "#FFFFFF");

            // 模式切换按钮
            SetSegActive(PlatformModeBtn, isPlatform);
            // The custom toggle lights up whenever `KeySource` is custom, even with no usable
            // provider, while `CustomBadge` above needs an active provider too.
            SetSegActive(CustomModeBtn, isCustom);

            SourceHint.Text = isPlatform
                ? "平台托管：登录后自动下发密钥并选择模型，消耗平台积分。想离线或不消耗积分，可在「我的模型服务」里按教程部署本机模型，或直接填自己的服务地址。"
                : (active != null
                    ? $"当前使用：{active.DisplayName} · {(active.IsLoopbackEndpoint ? "本机部署" : "远程服务")}（{SummarizeEndpoint(active)}）· 不消耗平台积分"
                    : "「我的模型服务」还没有可用的服务：点「检测本机服务」登记本机跑起来的服务，或「＋ 新增服务」填地址（本机的任意端口、远程端点都走这里），再或切回平台托管。");

            UpdateRowMarks();
            RenderLocalBlock();
            RenderPlatformStatus();
        }

        private void UpdateRowMarks()
        {
            // In platform mode `activeId` is null, so no row is marked current.
            var activeId = _settings.IsCustomMode ? _settings.GetActiveCustomProvider()?.Id : null;
            foreach (var row in _rows)
            {
                row.IsCurrent = row.Config.Id == activeId;
                row.Refresh();
            }
        }

        /// <summary>
        /// Same fields as `ProviderRow.Summary` minus the protocol. It is used in the source hint
        /// for the active service.
        /// </summary>
        private static string SummarizeEndpoint(ProviderConfig cfg)
        {
            var model = string.IsNullOrWhiteSpace(cfg.SelectedModel) ? "模型待填写" : cfg.SelectedModel;
            var ctx = cfg.MaxContextTokens > 0 ? $"上下文 {cfg.MaxContextTokens}" : "上下文未知(按8192)";
            var caps = new List<string>();
            if (cfg.SupportsToolCall) caps.Add("工具");
            if (cfg.SupportsVision) caps.Add("图片");
            if (cfg.SupportsThinking) caps.Add("思考");
            var capText = caps.Count > 0 ? string.Join("/", caps) : "无附加能力";
            return $"{cfg.BaseUrl} · {model} · {ctx} · {capText}";
        }

        private static void HighlightCard(Border card, string borderHex, string bgHex)
        {
            card.BorderBrush = Brush(borderHex);
            card.Background = Brush(bgHex);
        }

        private static void SetSegActive(Button btn, bool active)
        {
            btn.Background = active ? Brush("#5B5FED") : Brush("White");
            btn.Foreground = active ? System.Windows.Media.Brushes.White : Brush("#4B5563");
            btn.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// Parses "#RRGGBB" strings and named colours such as "White" through WPF's
        /// `ColorConverter`. A fresh brush is created on every call.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string hex)
            => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// 读取平台下发的密钥，显示平台托管模式的就绪状态。
        /// </summary>
        private void RenderPlatformStatus()
        {
            try
            {
                // Blocks the UI thread on the async config read through
                // `GetAwaiter().GetResult()`. Any exception from either read replaces both status
                // lines with the read-failure text.
                var apiKey = ConfigService.GetConfigValueAsync<string>("deepseek_api_key", "").GetAwaiter().GetResult();
                PlatformDsStatus.Text = !string.IsNullOrWhiteSpace(apiKey) ? "✅ 主模型密钥：平台已就绪" : "主模型密钥：等待登录后下发";

                var qwenKey = ConfigService.GetConfigValueAsync<string>("qwen_api_key", "").GetAwaiter().GetResult();
                PlatformQwenStatus.Text = !string.IsNullOrWhiteSpace(qwenKey) ? "✅ 多模态密钥：平台已就绪" : "多模态密钥：未下发（图片功能暂不可用）";
            }
            catch { PlatformDsStatus.Text = "主模型密钥：状态读取失败"; PlatformQwenStatus.Text = "多模态密钥：状态读取失败"; }
        }

        private async void ChoosePlatformMode_Click(object sender, RoutedEventArgs e)
        {
            _settings.KeySource = "platform";
            // Platform mode always resets the default provider id to "deepseek".
            _settings.DefaultProviderId = "deepseek";
            _settings.Save();
            await App.ReapplyProvidersAsync();
            RenderMode();
            ShowStatus("success", "已切换为平台托管模型，消耗平台积分。");
        }

        private async void ChooseCustomMode_Click(object sender, RoutedEventArgs e)
        {
            // 切到「我的模型服务」就必须真的用上一个启用的服务。
            // 优先沿用进这一步之前选中的当前服务；没有才退到列表里第一个启用的。
            // 这里不能只看"有没有当前服务"：列表里存在任何一个已启用的服务，
            // 都足以让这个按钮把模式切过去并亮起徽标，否则就是在骗用户。
            var active = _settings.GetActiveCustomProvider();
            // Prefers the current active provider when it has an address. Otherwise it takes the
            // first custom provider that is enabled and has a non-blank `BaseUrl`; if neither
            // exists, settings are left untouched.
            var target = active != null && !string.IsNullOrWhiteSpace(active.BaseUrl)
                ? active
                : _settings.CustomProviders.FirstOrDefault(p => p.IsEnabled && !string.IsNullOrWhiteSpace(p.BaseUrl));

            if (target == null)
            {
                ShowStatus("warn", "还没有已启用的模型服务。请在下方「＋ 新增服务」里填写地址（本机服务跑在非默认端口时也填这里，例如 http://127.0.0.1:8081/v1），保存后再点「设为当前服务」。当前生效的仍是原有模型来源。");
                return;
            }

            _settings.KeySource = "custom";
            _settings.DefaultProviderId = target.Id;
            _settings.Save();
            await App.ReapplyProvidersAsync();
            RenderMode();
            ShowStatus("success", $"已切换为我的模型服务：{target.DisplayName}（{target.BaseUrl}）· 不消耗平台积分。");
        }

        /// <summary>重建服务列表，并恢复编辑中或当前生效的选中项。</summary>
        private void RefreshCustomProviders()
        {
            // The id is captured before the rows are rebuilt, because the old row objects are
            // discarded and the selection has to be found again by id.
            var keepId = _editingCustom?.Id;
            var activeId = _settings.IsCustomMode ? _settings.GetActiveCustomProvider()?.Id : null;
            // Suppresses `SelectionChanged` while `ItemsSource` is reset. Otherwise the interim
            // empty selection would hide the edit panel and clear `_editingCustom`.
            _customLoading = true;
            _rows = _settings.CustomProviders.Select(p => new ProviderRow(p) { IsCurrent = p.Id == activeId }).ToList();
            // Setting null first forces the list to rebind, even though a new `List` instance is
            // assigned anyway.
            CustomProviderList.ItemsSource = null;
            CustomProviderList.ItemsSource = _rows;
            _customLoading = false;
            DeleteCustomBtn.IsEnabled = _rows.Count > 0;
            SetDefaultBtn.IsEnabled = _rows.Count > 0;

            var pick = keepId != null ? _rows.FirstOrDefault(r => r.Config.Id == keepId) : null;
            // Falls back from the row being edited, to the row marked current, to the active
            // provider's row. The last step also applies in platform mode, where no row is marked
            // current. Once a row is chosen, `SelectionChanged` fires and `ShowCustomEdit` is also
            // called explicitly.
            pick ??= _rows.FirstOrDefault(r => r.IsCurrent) ?? _rows.FirstOrDefault(r => r.Config.Id == _settings.GetActiveCustomProvider()?.Id);
            if (pick != null)
            {
                CustomProviderList.SelectedItem = pick;
                ShowCustomEdit(pick.Config);
            }
            else
            {
                HideCustomEdit();
            }
        }

        private void HideCustomEdit()
        {
            _editingCustom = null;
            CustomEditPanel.Visibility = Visibility.Collapsed;
            ProbeResultBar.Visibility = Visibility.Collapsed;
        }

        private string NextCustomId()
        {
            var max = 0;
            foreach (var p in _settings.Providers)
            {
                // Only ids shaped "custom-<integer>" (prefix ignoring case) count. For example,
                // "custom-2", "custom-5" and "custom-x" yield "custom-6", and no custom ids at all
                // yield "custom-1"; gaps left by deleted entries are never reused.
                if (p.Id.StartsWith("custom-", StringComparison.OrdinalIgnoreCase) && int.TryParse(p.Id.Substring(7), out var n) && n > max) max = n;
            }
            return $"custom-{max + 1}";
        }

        private void AddCustomProvider_Click(object sender, RoutedEventArgs e)
        {
            var cfg = new ProviderConfig
            {
                Id = NextCustomId(),
                DisplayName = "未命名服务",
                Protocol = ApiProtocolType.OpenAiChat,
                BaseUrl = "",
                ApiKey = "",
                IsBuiltIn = false,
                IsEnabled = true,
                SupportsToolCall = true, // 先赋默认值，探测后会更新
                ThinkingStyle = ThinkingParamStyle.ChatTemplateKwargs,
                ModelMappings = new Dictionary<string, string>()
            };
            // The blank provider is saved right away with an empty address, so it appears in the
            // list before the user fills anything in. `ReapplyProvidersAsync` is not called here.
            _settings.Providers.Add(cfg);
            _settings.Save();
            RefreshCustomProviders();
            var row = _rows.FirstOrDefault(r => r.Config.Id == cfg.Id);
            if (row != null) CustomProviderList.SelectedItem = row;
            ShowCustomEdit(cfg);
            CustomNameBox.Focus();
        }

        private void CustomProviderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised while the list is being rebuilt.
            if (_customLoading || _settings == null) return;
            if (CustomProviderList.SelectedItem is ProviderRow row)
                ShowCustomEdit(row.Config);
            else
                HideCustomEdit();
        }

        private void ShowCustomEdit(ProviderConfig cfg)
        {
            _editingCustom = cfg;
            CustomNameBox.Text = cfg.DisplayName;
            CustomUrlBox.Text = cfg.BaseUrl;
            CustomKeyBox.Password = cfg.ApiKey ?? "";
            ProtocolCombo.SelectedIndex = cfg.Protocol == ApiProtocolType.Anthropic ? 1 : 0;
            CustomEnabledCheck.IsChecked = cfg.IsEnabled;
            ToolCallCheck.IsChecked = cfg.SupportsToolCall;
            VisionCheck.IsChecked = cfg.SupportsVision;
            ThinkingCheck.IsChecked = cfg.SupportsThinking;
            ThinkingStyleCombo.SelectedIndex = StyleToIndex(cfg.ThinkingStyle);
            CustomCtxBox.Text = cfg.MaxContextTokens > 0 ? cfg.MaxContextTokens.ToString() : "";
            CtxHintText.Text = cfg.MaxContextTokens > 0 ? "" : "留空时按 8192 保守处理（本地模型常见默认窗口）";

            // 模型下拉：先填可用模型，再设选中项
            CustomModelCombo.ItemsSource = null;
            // The selected model is put at the front if it is missing from the available list, so
            // a hand-typed model name still appears in the dropdown.
            var items = new List<string>(cfg.AvailableModels ?? new List<string>());
            if (!string.IsNullOrWhiteSpace(cfg.SelectedModel) && !items.Contains(cfg.SelectedModel))
                items.Insert(0, cfg.SelectedModel);
            CustomModelCombo.ItemsSource = items;
            CustomModelCombo.Text = cfg.SelectedModel ?? "";

            CustomEmbeddingModelBox.Text = cfg.EmbeddingModel ?? "";

            CustomEditPanel.Visibility = Visibility.Visible;
            UpdateProbeAvailability();
        }

        private void ProtocolCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored with nothing being edited or while a probe is running, so the probe button
            // keeps its in-progress state.
            if (_editingCustom == null || _probing) return;
            UpdateProbeAvailability();
        }

        private void UpdateProbeAvailability()
        {
            // Index 1 is Anthropic and any other index is OpenAI-compatible, matching
            // `ShowCustomEdit` and the save handler. Anthropic endpoints cannot be probed, so the
            // button is disabled and a manual-check notice is shown.
            var anthropic = ProtocolCombo.SelectedIndex == 1;
            ProbeBtn.IsEnabled = !anthropic;
            ProbeBtn.Content = anthropic ? "Anthropic 端点不支持能力探测" : "🔍 检测连通与能力";
            if (anthropic)
            {
                ShowProbeResult("info", "Anthropic 协议端点暂不支持自动探测：请手动确认工具/图片/思考与上下文窗口后再保存。");
            }
            else
            {
                ProbeResultBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// `StyleToIndex` and `IndexToStyle` are inverses for indices 0–2. Any other style maps to
        /// 0, and any other index maps to `ChatTemplateKwargs`.
        /// </summary>
        private static int StyleToIndex(ThinkingParamStyle style) => style switch
        {
            ThinkingParamStyle.ThinkingField => 1,
            ThinkingParamStyle.None => 2,
            _ => 0
        };

        private static ThinkingParamStyle IndexToStyle(int idx) => idx switch
        {
            1 => ThinkingParamStyle.ThinkingField,
            2 => ThinkingParamStyle.None,
            _ => ThinkingParamStyle.ChatTemplateKwargs
        };

        private void DeleteCustomProvider_Click(object sender, RoutedEventArgs e)
        {
            if (CustomProviderList.SelectedItem is not ProviderRow row) return;
            var cfg = row.Config;

            // Removes every provider with this id from the full provider list, not just from the
            // rows.
            _settings.Providers.RemoveAll(p => p.Id == cfg.Id);
            if (_settings.DefaultProviderId == cfg.Id)
            {
                // If the deleted entry was the default, another active custom provider takes its
                // place when one is available. Otherwise the page falls back to platform mode with
                // the default platform provider.
                var fallback = _settings.GetActiveCustomProvider();
                if (fallback != null)
                    _settings.DefaultProviderId = fallback.Id;
                else
                {
                    _settings.DefaultProviderId = "deepseek";
                    _settings.KeySource = "platform";
                }
            }
            _settings.Save();
            _editingCustom = null;
            RefreshCustomProviders();
            // The reapply is started without awaiting, so `RenderMode` and the status message run
            // before it completes.
            _ = App.ReapplyProvidersAsync();
            RenderMode();
            ShowStatus("success", $"已删除服务：{cfg.DisplayName}，Provider 已重载。");
        }

        private async void SetDefaultProvider_Click(object sender, RoutedEventArgs e)
        {
            if (CustomProviderList.SelectedItem is not ProviderRow row) return;
            var cfg = row.Config;
            if (string.IsNullOrWhiteSpace(cfg.BaseUrl))
            {
                ShowStatus("warn", "该服务还没有填写地址，请先填写并保存。");
                return;
            }

            // Activates the saved config as it stands. Unsaved edits in the panel are not applied,
            // and a disabled entry is re-enabled.
            cfg.IsEnabled = true;
            _settings.DefaultProviderId = cfg.Id;
            _settings.KeySource = "custom";
            _settings.Save();
            await App.ReapplyProvidersAsync();
            RefreshCustomProviders();
            RenderMode();
            ShowStatus("success", $"已切换为：{cfg.DisplayName}（{(cfg.IsLoopbackEndpoint ? "本机部署" : "远程服务")}，不消耗平台积分）。");
        }

        private async void SaveCustomProvider_Click(object sender, RoutedEventArgs e)
        {
            if (_editingCustom == null) return;

            var baseRaw = CustomUrlBox.Text.Trim();
            var norm = baseRaw;
            // A blank address skips normalisation and is saved as empty. A non-blank one must
            // normalise, or the error is shown and nothing is changed.
            if (!string.IsNullOrWhiteSpace(baseRaw) && !OpenAiCompatProbe.TryNormalizeBase(baseRaw, out norm, out var err))
            {
                ShowStatus("error", err);
                return;
            }

            var cfg = _editingCustom;
            var oldEmbeddingModel = cfg.EmbeddingModel ?? "";
            cfg.DisplayName = string.IsNullOrWhiteSpace(CustomNameBox.Text) ? "未命名服务" : CustomNameBox.Text.Trim();
            cfg.Protocol = ProtocolCombo.SelectedIndex == 1 ? ApiProtocolType.Anthropic : ApiProtocolType.OpenAiChat;
            // `norm` holds the normalised URL on success, or the unchanged (empty) input when
            // normalisation was skipped.
            cfg.BaseUrl = norm!;
            cfg.ApiKey = CustomKeyBox.Password.Trim();
            cfg.IsEnabled = CustomEnabledCheck.IsChecked == true;
            cfg.SupportsToolCall = ToolCallCheck.IsChecked == true;
            cfg.SupportsVision = VisionCheck.IsChecked == true;
            cfg.SupportsThinking = ThinkingCheck.IsChecked == true;
            cfg.ThinkingStyle = IndexToStyle(ThinkingStyleCombo.SelectedIndex);
            cfg.SelectedModel = (CustomModelCombo.Text ?? "").Trim();
            cfg.EmbeddingModel = (CustomEmbeddingModelBox.Text ?? "").Trim();
            cfg.AvailableModels ??= new List<string>();
            if (!string.IsNullOrWhiteSpace(cfg.SelectedModel) && !cfg.AvailableModels.Contains(cfg.SelectedModel))
                cfg.AvailableModels.Add(cfg.SelectedModel);
            cfg.ModelMappings ??= new Dictionary<string, string>();
            // Existing model mappings are cleared on every save from this panel.
            cfg.ModelMappings.Clear();
            // Text that is non-numeric, zero or negative stores 0, which the rest of the page
            // treats as an unknown window shown as 8192.
            if (int.TryParse(CustomCtxBox.Text.Trim(), out var ctx) && ctx > 0)
                cfg.MaxContextTokens = ctx;
            else
                cfg.MaxContextTokens = 0;

            // `RefreshCustomProviders` keeps this entry selected through `_editingCustom`'s id.
            // The saved values are then pushed to the app before re-rendering.
            _settings.Save();
            RefreshCustomProviders();
            await App.ReapplyProvidersAsync();
            RenderMode();

            // 如果嵌入模型已更改，提醒用户向量需要重建
            if (!string.Equals(oldEmbeddingModel, cfg.EmbeddingModel, StringComparison.OrdinalIgnoreCase))
            {
                // The embedding-model comparison ignores case and treats null as empty, so only a
                // real name change triggers the rebuild warning.
                ShowStatus("warn", $"已保存。嵌入模型变更将在下次启动时重建知识库向量，重建完成前语义检索可能不完整。");
            }
            else
            {
                ShowStatus("success", "服务已保存并生效：" + cfg.DisplayName);
            }
        }

        private async void Probe_Click(object sender, RoutedEventArgs e)
        {
            // Probes the address typed in the box without requiring it to be saved first.
            if (_probing) return;
            var url = CustomUrlBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowStatus("warn", "请先填写服务地址，例如 http://127.0.0.1:8080/v1");
                return;
            }

            _probing = true;
            ProbeBtn.IsEnabled = false;
            ProbeBtn.Content = "⏳ 检测中（首次加载模型较慢）…";
            ShowProbeResult("info", "正在检测：连通性 → 模型列表 → 上下文窗口 → 工具/思考能力。本地服务首个请求需要建图，可能需要几十秒。");

            try
            {
                // A throwaway config built from the current form values. Without an entry being
                // edited its id is "draft", and nothing here is written to settings.
                var draft = new ProviderConfig
                {
                    Id = _editingCustom?.Id ?? "draft",
                    DisplayName = _editingCustom?.DisplayName ?? "",
                    BaseUrl = url,
                    ApiKey = CustomKeyBox.Password.Trim(),
                    // 带上当前选中的模型
                    SelectedModel = (CustomModelCombo.Text ?? "").Trim()
                };
                var result = await OpenAiCompatProbe.ProbeAsync(draft);

                if (!result.Ok)
                {
                    ShowProbeResult("error", "检测失败：" + result.Error);
                    ShowStatus("error", "连接失败：" + result.Error);
                    return;
                }

                // 回填检测到的模型、上下文与能力信号（模型名为空时才填入第一个）
                if (result.Models.Count > 0)
                {
                    // Detected models replace the dropdown items. The model text is only filled
                    // when it is empty, so a model the user already chose is kept.
                    CustomModelCombo.ItemsSource = result.Models;
                    if (string.IsNullOrWhiteSpace(CustomModelCombo.Text))
                        CustomModelCombo.Text = result.Models[0];
                }
                // Each detected value is nullable, and only values the probe actually determined
                // overwrite the form; undetermined ones leave the user's settings alone.
                if (result.ContextTokens is { } ctxN)
                {
                    CustomCtxBox.Text = ctxN.ToString();
                    CtxHintText.Text = "已从服务读取（" + result.ServerKind + "）";
                }
                if (result.SupportsToolCall is { } tc) ToolCallCheck.IsChecked = tc;
                if (result.SupportsThinking is { } tk)
                {
                    ThinkingCheck.IsChecked = tk;
                    // The thinking style is changed only when thinking is supported.
                    if (tk) ThinkingStyleCombo.SelectedIndex = StyleToIndex(result.ThinkingStyle);
                }

                // ★ 汇总检测结果，连同探测说明一起摆出来，由人决定信不信
                var summary = new List<string>();
                // Shows at most five model names. For example, 7 models gives "模型 7 个：" with the
                // first five names followed by " …".
                if (result.Models.Count > 0) summary.Add($"模型 {result.Models.Count} 个：{string.Join("、", result.Models.Take(5))}{(result.Models.Count > 5 ? " …" : "")}");
                if (result.ContextTokens is { } c2) summary.Add($"上下文 {c2}");
                summary.Add($"工具调用：{YesNo(result.SupportsToolCall)}；思考输出：{YesNo(result.SupportsThinking)}");
                summary.AddRange(result.Notes);
                ShowProbeResult("ok", string.Join("\n", summary));
                ShowStatus("success", "检测完成，结果已回填。确认无误后点击\"保存此服务\"。");
            }
            catch (Exception ex)
            {
                ShowProbeResult("error", "检测异常：" + ex.Message);
            }
            finally
            {
                _probing = false;
                // Restores the probe button through `UpdateProbeAvailability`, so it stays
                // disabled if the protocol is now Anthropic.
                UpdateProbeAvailability();
            }
        }

        /// <summary>
        /// Null means the probe could not decide, which is shown as undetermined rather than
        /// unsupported.
        /// </summary>
        private static string YesNo(bool? v) => v == null ? "未判定（可手动勾选）" : (v.Value ? "支持" : "不支持");

        private void ShowProbeResult(string kind, string message)
        {
            ProbeResultBar.Visibility = Visibility.Visible;
            ProbeResultBar.Background = Brush(kind switch { "ok" => "#ECFDF5", "error" => "#FEF2F2", _ => "#F9FAFB" });
            ProbeResultText.Text = message;
        }

        private void ShowStatus(string type, string message)
        {
            StatusBar.Visibility = Visibility.Visible;
            // "success", "error" and "warn" get their own icon and palette; any other type uses
            // the info style.
            var (icon, fg, bg) = type switch
            {
                "success" => ("✓", "#065F46", "#ECFDF5"),
                "error" => ("✗", "#991B1B", "#FEF2F2"),
                "warn" => ("⚠", "#92400E", "#FFFBEB"),
                _ => ("ℹ", "#1E40AF", "#EFF6FF")
            };
            StatusIcon.Text = icon;
            StatusText.Text = message;
            StatusBar.Background = Brush(bg);
            StatusText.Foreground = Brush(fg);
            StatusIcon.Foreground = Brush(fg);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }
    }
}
