using System;
using Microsoft.Extensions.DependencyInjection;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Prompt;
using AcademicPaperAssistant.Services.Documents;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Features.Ocr;

namespace AcademicPaperAssistant;

/// <summary>
/// Microsoft.Extensions.DependencyInjection 服务容器封装。
///
/// 提供对已初始化的服务容器的统一访问入口，测试时可通过
/// <see cref="RegisterAiProvider"/> 替换 AI 提供商为 Mock。
///
/// 用法：
///   // 生产启动时（AppServiceProvider.Initialize()）已自动完成
///   // 遗留代码块中使用：
///   var ai = AppServiceProvider.GetService&lt;IAiProvider&gt;();
///   // 测试时覆盖：
///   AppServiceProvider.RegisterAiProvider(new MockAiProvider());
/// </summary>
public static class AppServiceProvider
{
    private static IServiceProvider? _provider;
    /// <summary>
    /// Kept after building so RegisterAiProvider can tell that Initialize has run and rebuild from
    /// scratch.
    /// </summary>
    private static ServiceCollection? _services;

    /// <summary>
    /// 服务容器是否已完成初始化。
    /// </summary>
    public static bool IsInitialized => _provider != null;

    /// <summary>
    /// 初始化服务容器，注册所有 Module 的依赖配置。
    /// 应在应用启动时调用一次（早于任何 GetService 调用）。
    /// </summary>
    public static void Initialize()
    {
        // A second call throws rather than silently replacing the container that earlier
        // GetService callers resolved from.
        if (_provider != null)
            throw new InvalidOperationException("AppServiceProvider 已初始化，不能重复调用 Initialize()");

        _services = new ServiceCollection();
        RegisterDefaults(_services);
        _provider = _services.BuildServiceProvider();
    }

    /// <summary>
    /// 获取服务。
    /// 未初始化时抛出 InvalidOperationException。
    /// </summary>
    public static T GetService<T>() where T : notnull
    {
        if (_provider == null)
            throw new InvalidOperationException("AppServiceProvider 未初始化，请先调用 Initialize()");
        // GetRequiredService also throws when T was never registered, so both "not initialized"
        // and "not registered" surface as exceptions.
        return _provider.GetRequiredService<T>();
    }

    /// <summary>
    /// 尝试获取服务（可选，未注册返回 null）。
    /// </summary>
    public static T? TryGetService<T>() where T : class
    {
        // Unlike GetService, returns null before Initialize instead of throwing.
        if (_provider == null) return null;
        return _provider.GetService<T>();
    }

    /// <summary>
    /// 注册/替换 AI 提供商实例（测试用）。
    /// </summary>
    public static void RegisterAiProvider(IAiProvider provider)
    {
        // The override depends on the defaults having been built once, so it cannot stand in for
        // Initialize.
        if (_services == null || _provider == null)
            throw new InvalidOperationException("请先调用 Initialize()");

        // The whole container is rebuilt from the defaults, and the previous provider is replaced.
        // Singletons already handed out come from the old container and are not shared with the
        // new one.
        _services = new ServiceCollection();
        RegisterDefaults(_services);
        // Added after the defaults, so this later IAiProvider registration is the one resolved.
        // ChatSessionService, which resolves IAiProvider from the container, receives this
        // instance.
        _services.AddSingleton<IAiProvider>(provider);
        // Also registered under its concrete type, so the same instance resolves by that type.
        _services.AddSingleton(provider.GetType(), provider);
        _provider = _services.BuildServiceProvider();
    }

    /// <summary>
    /// 默认服务注册：将现有单例封装为 DI 服务。
    /// PromptService/MemoryService 使用工厂方法；
    /// ToolResultCache 使用工厂方法拿到 Shared 单例。
    /// ConfigService/PointsService/LoggerService 为静态类，通过适配器注册。
    /// </summary>
    private static void RegisterDefaults(IServiceCollection services)
    {
        // 静态服务 → 适配器实例
        services.AddSingleton<IConfigService, ConfigServiceAdapter>();
        services.AddSingleton<IPointsService, PointsServiceAdapter>();
        services.AddSingleton<ILoggerService, LoggerServiceAdapter>();

        // 文档解析器
        services.AddSingleton<IDocumentParser, DocumentParser>();

        // Prompt 服务（AI 未配置时传 null）
        services.AddSingleton(_ => new PromptService(
            AiProviderFactory.IsConfigured ? AiProviderFactory.Default : null,
            new PromptLoader(null)));

        // SQLite 知识库 + 配套服务
        var knowledgeDb = new AcademicPaperAssistant.Services.Features.KnowledgeDbContext(
            DataDirConfig.GetPath("knowledge.db"));
        // The context is constructed right away, not by a factory. Every RegisterDefaults call,
        // including each RegisterAiProvider, creates a new one over the same knowledge.db path.
        services.AddSingleton<AcademicPaperAssistant.Services.Features.IKnowledgeDbContext>(knowledgeDb);
        services.AddSingleton<AcademicPaperAssistant.Services.Features.KnowledgeSemanticService>();
        services.AddSingleton<AcademicPaperAssistant.Services.Features.KnowledgeChunkingService>();

        // 经验收集
        services.AddSingleton<ExperiencePlanService>();
        services.AddSingleton<ExperienceDataCollector>();
        services.AddSingleton<ExperienceUploadQueue>();

        // 远程配置 + 功能开关
        services.AddSingleton<RemoteConfigService>();

        // ToolService 接口
        services.AddSingleton<IToolServiceContext, ToolServiceContext>();
        services.AddSingleton<KnowledgeSearchService>();
        services.AddSingleton<SkillOperationService>();
        services.AddSingleton<MemoryOperationService>();

        // MemoryService 单例（使用工厂方法捕获静态 Instance 属性）
        services.AddSingleton<MemoryService>(_ => MemoryService.Instance);

        // ToolResultCache 共享单例：注册工厂方法而非 new，确保 DI 中拿到的就是 Shared 实例，
        // 否则注册了一个未初始化的副本，而组件实际使用 Shared，导致缓存开关形同虚设
        services.AddSingleton<ToolResultCache>(_ => ToolResultCache.Shared);

        // ChatSessionService 单例（需要 IAiProvider）
        services.AddSingleton<ChatSessionService>(sp =>
            new ChatSessionService(sp.GetService<IAiProvider>()!));
        // 对话页的长期记忆与知识库概览
        services.AddSingleton<AgentProfileService>();

        // AI Provider 工厂注册（供需要 IAiProvider 的组件使用，方便未来扩展多 Provider）
        services.AddSingleton<IAiProvider>(_ => AiProviderFactory.Default);

        // OCR 服务单例（所有组件共享同一实例，避免重复加载 PaddleOCR 模型）
        services.AddSingleton<IOcrService, OcrService>();
    }
}
