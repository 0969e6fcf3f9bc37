/*
 * Runs the application's asynchronous startup and its shutdown. OnStartup first gets a data
 * directory through StartupWindow, retrying on first run until DataDirConfig accepts it. It then
 * reruns StartupOrchestrator until that succeeds or the user declines a retry. Only then does it
 * build services, AI providers, registries and background services in a fixed order. Each
 * background service registers a stop callback with ServiceLifecycleManager, which OnExit invokes.
 * ReapplyProvidersAsync is public so the default provider can be rebuilt later from the current
 * API settings.
 */
using System.Diagnostics;
using System.Windows;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Services.MCP.Tools;
using AcademicPaperAssistant.Services.Startup;
using AcademicPaperAssistant.Windows;

namespace AcademicPaperAssistant;

/// <summary>
/// 启动流程：数据目录与首次运行（StartupWindow + StartupOrchestrator，失败可重试）→ 服务容器与配置 →
/// AI 提供商 → 功能/工具/技能注册表 → 后台服务 → 主窗口。退出时停止已启动的服务并关闭功能窗口。
/// </summary>
public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // fs_write 写 .bat/.cmd 用 CP936(GBK)，.NET 默认不带代码页编码
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // 启动窗口先于主窗口关闭，不能让它的关闭结束程序
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Measures the whole startup. The orchestrator is timed separately, and both times go to
        // StartupStateStore.
        var total = Stopwatch.StartNew();

        var firstRun = DataDirConfig.IsFirstRun();
        var startup = new StartupWindow(firstRun);
        startup.Show();

        var dir = await startup.WaitForDirectoryAsync();
        // An empty choice means the user gave up. The app shuts down explicitly, because under
        // OnExplicitShutdown nothing else would end it.
        if (string.IsNullOrEmpty(dir)) { Shutdown(); return; }
        // 与设置页同样的检查：含中文等非 ASCII 字符或不可用的目录不被采用，提示后重新选择
        while (firstRun && !DataDirConfig.SetDirectory(dir))
        {
            // The message depends on whether the full path is ASCII. An ASCII path that still
            // fails is reported as a permission problem.
            MessageBox.Show(DataDirConfig.IsAsciiPath(Path.GetFullPath(dir))
                    ? "设置数据目录失败，请检查路径权限。"
                    : "数据目录路径不能包含中文字符。\n请选择纯英文路径，例如 E:\\LWT_Data。",
                "选择数据目录", MessageBoxButton.OK, MessageBoxImage.Warning);
            dir = await startup.WaitForDirectoryAsync();
            if (string.IsNullOrEmpty(dir)) { Shutdown(); return; }
        }

        var orchestratorTime = Stopwatch.StartNew();
        var orchestrator = new StartupOrchestrator(startup);
        // When RunAsync returns false the user is asked to retry. Declining shuts the app down;
        // accepting resets the window and runs the orchestrator again.
        while (!await orchestrator.RunAsync())
        {
            if (!await startup.WaitForRetryAsync()) { Shutdown(); return; }
            startup.ResetForRetry();
        }
        orchestratorTime.Stop();

        try
        {
            // Order matters. The container must exist before ReapplyProvidersAsync checks
            // IsInitialized, and configuration must be loaded before the platform key is read. Any
            // exception skips the remaining steps but is only logged, and the main window still
            // opens.
            AppServiceProvider.Initialize();
            await ConfigService.InitializeAsync();
            await ReapplyProvidersAsync();
            FeatureNavigationService.Initialize();
            ToolRegistry.Initialize();
            SkillRegistry.Initialize();
            StartBackgroundServices();
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("app_startup_failed", ex);
        }

        var main = new MainWindow();
        MainWindow = main;
        // The mode is switched only once the main window exists. Closing the startup window then
        // leaves the app running, and closing the main window ends it.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        startup.CloseAfterStartup();

        StartupStateStore.RecordStartup(total.ElapsedMilliseconds, orchestratorTime.ElapsedMilliseconds);
        // Log cleanup is started and not awaited.
        _ = Task.Run(() => LoggerService.CleanOldLogs());
    }

    private static void StartBackgroundServices()
    {
        // 启动检查已拉起的第三方 MCP 服务子进程，退出时一并停止（在线程池上等待，避免占住 UI 线程的续体）
        ServiceLifecycleManager.Register("ExternalMcpManager",
            () => Task.Run(ExternalMcpManager.Instance.DeactivateAllAsync).Wait(TimeSpan.FromSeconds(5)));

        BackgroundScheduler.Start();
        ServiceLifecycleManager.Register("BackgroundScheduler", BackgroundScheduler.Stop);

        // 定时任务在其会话里无人值守地跑一轮 Agent，沿用对话页为该会话保存的系统提示词
        AgentScheduler.Initialize((sessionId, prompt, ct) =>
        {
            var chat = AppServiceProvider.GetService<ChatSessionService>();
            return chat.SendMessageWithAgentAsync(sessionId, prompt, chat.GetSession(sessionId)?.SystemPrompt ?? "", _ => { }, ct: ct);
        });
        MemoryService.RegisterBackgroundJobs();

        var uploadQueue = AppServiceProvider.GetService<ExperienceUploadQueue>();
        uploadQueue.Start();
        ServiceLifecycleManager.Register("ExperienceUploadQueue", uploadQueue.Stop);

        var watch = WatchFolderConfig.Load();
        // Watching starts only when it is enabled and the folder still exists; otherwise no stop
        // callback is registered.
        if (watch.IsEnabled && Directory.Exists(watch.FolderPath))
        {
            // 与知识库页恢复监控一样：开始监控并补收程序关闭期间放入的文件
            KnowledgeWatchService.Instance.Start(watch.FolderPath);
            _ = KnowledgeWatchService.Instance.ScanExistingAsync();
            ServiceLifecycleManager.Register("KnowledgeWatchService", KnowledgeWatchService.Instance.Stop);
        }

        KnowledgeBaseApiService.Instance.Start();
        ServiceLifecycleManager.Register("KnowledgeBaseApiService", KnowledgeBaseApiService.Instance.Stop);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A failure while closing tool windows is ignored so that services are still stopped.
        try { WindowManager.CloseAllToolWindows(); } catch { }
        ServiceLifecycleManager.Stop();
        base.OnExit(e);
    }

    /// <summary>
    /// 按 API 设置重建默认 AI 提供商：自定义模式用当前自定义接口（OpenAI 兼容或 Anthropic），
    /// 平台模式用积分守卫包裹的 DeepSeek。不切回 UI 线程。
    /// </summary>
    public static async Task ReapplyProvidersAsync()
    {
        var settings = ApiSettings.Load();
        IAiProvider provider;
        // Custom mode without an active custom provider falls through to the platform branch.
        if (settings.IsCustomMode && settings.GetActiveCustomProvider() is { } cfg)
        {
            provider = cfg.Protocol == ApiProtocolType.Anthropic
                ? new AnthropicProvider(cfg.DisplayName, cfg.ApiKey, cfg.SelectedModel, cfg.BaseUrl, cfg.BuildModelResolver())
                : new OpenAiProvider(cfg);
        }
        else
        {
            var key = await ConfigService.GetDeepSeekApiKeyAsync().ConfigureAwait(false);
            provider = new PointsGuardedProvider(new DeepSeekProvider(key, null));
        }
        AiProviderFactory.Register(provider, asDefault: true);
        // During startup this runs after AppServiceProvider.Initialize, so the container receives
        // the new provider. Before initialisation, only the factory is updated.
        if (AppServiceProvider.IsInitialized)
            AppServiceProvider.RegisterAiProvider(AiProviderFactory.Default);
    }

    /// <summary>登录后：清空的配置缓存里没有平台 Key，先经积分接口取回，再重建提供商。</summary>
    public static async Task RegisterPlatformProvidersAsync()
    {
        // A failed balance fetch is logged, and the provider is rebuilt anyway with whatever key
        // configuration then holds.
        try { await PointsService.GetBalanceAsync(true).ConfigureAwait(false); }
        catch (Exception ex) { await LoggerService.LogErrorAsync("platform_key_refresh_failed", ex).ConfigureAwait(false); }
        await ReapplyProvidersAsync().ConfigureAwait(false);
    }
}
