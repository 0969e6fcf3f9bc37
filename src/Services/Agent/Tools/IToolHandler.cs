using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 文件系统错误码常量与辅助工具。
/// 工具返回的错误统一带上 <c>[CODE]</c> 前缀，方便 UI 做友好映射，
/// 同时保持原始信息可读（代码中的 message 部分仍是自然中文/英文）。
/// </summary>
public static class FsErrorCodes
{
    /// <summary>
    /// These strings are what UI mapping reads inside the brackets, so renaming one changes every
    /// wrapped message. Being const, each value is copied into calling assemblies at compile time;
    /// changing it needs those callers rebuilt.
    /// </summary>
    public const string NotFound = "NOT_FOUND";
    public const string PermissionDenied = "PERMISSION_DENIED";
    public const string IsDirectory = "IS_DIRECTORY";
    public const string Binary = "BINARY";
    public const string TooLarge = "TOO_LARGE";
    public const string PathOutsideWorkspace = "PATH_OUTSIDE_WORKSPACE";
    /// <summary>write/edit 在尚未读过目标文件前被拒绝。</summary>
    public const string ReadBeforeWrite = "READ_BEFORE_WRITE";
    /// <summary>项目模式下尝试写入项目相对子路径，但当前会话没有显式的 file_change_dir。</summary>
    public const string ProjectUnboundWriteRoot = "PROJECT_UNBOUND_WRITE_ROOT";
    public const string InvalidParam = "INVALID_PARAM";

    /// <summary>
    /// Produces the "[CODE] message" form with one space after the bracket, e.g. Wrap(NotFound,
    /// "a.txt") gives "[NOT_FOUND] a.txt". Neither argument is checked: a null code or message
    /// interpolates as empty, so a null code yields "[] message".
    /// </summary>
    public static string Wrap(string code, string message) => $"[{code}] {message}";
}

/// <summary>
/// 工具处理器接口：每个处理器维护一组工具定义、处理自己的工具调用。
/// 也是工具系统的「单一注册点」。Definition 与 Impl 的生命周期上限由
/// 该接口确定，任何注册项缺失实现都会在构造期或测试期暴露出来。
/// </summary>
public interface IToolHandler
{
    /// <summary>
    /// 该处理器对外暴露的工具定义列表。
    /// 工具发现（<see cref="ToolDefinitionCollector"/>）会即时调用本方法，
    /// 不能在调用时未做就绪的状态下抛出异常。
    /// </summary>
    List<ToolDefinition> GetDefinitions();

    /// <summary>处理工具调用。</summary>
    /// <param name="toolName">工具名（已校验在 <see cref="HandledTools" /> 中）。</param>
    /// <param name="args">已解析的参数 JSON。handler 内部应当再做最严格的类型校验。</param>
    /// <param name="provider">AI provider，用于需要二级模型的工具（archive_search 等）。</param>
    /// <param name="ct">取消令牌。</param>
    Task<string> ExecuteAsync(
        string toolName,
        Dictionary<string, System.Text.Json.JsonElement>? args,
        IAiProvider provider,
        CancellationToken ct = default);

    /// <summary>
    /// <paramref name="toolName"/> 是否由本 handler 登记。供 dispatcher 做「防御性 always-offer 过滤」：
    /// 任何非本 handler 登记的工具被污染进调用列表时，可以被安全地剔除。
    /// 默认实现基于 <see cref="HandledTools"/> 判定，实现者无需自行维护集合。
    /// </summary>
    public bool CanHandle(string toolName) => HandledTools.Contains(toolName);

    /// <summary>
    /// 本 handler 负责的工具声明 + 定义的一体化注册清单。
    /// 实现类最终应通过覆盖本属性来集中维护所有工具，
    /// 从而在编译期消除「Definition ↔ Impl ↔ HandledTools」三处漂移风险。
    /// 默认实现仅依据 <see cref="GetDefinitions"/> 返回的列表，并通过
    /// <see cref="ToolDescriptorCatalog"/> 做 fallback 补齐——这兼容了「尚未升级为 registration 格式」的存量 handler。
    /// </summary>
    public IEnumerable<ToolRegistration> Registrations =>
        GetDefinitions()
            .Where(d => d.Function != null && !string.IsNullOrWhiteSpace(d.Function.Name))
            .Select(d => new ToolRegistration(
                ToolDescriptorCatalog.GetOrFallback(d.Function.Name), d));

    /// <summary>
    /// 本 handler 处理的所有工具名集合（不区分大小写的 ordinal 比较）。
    /// 默认实现由 <see cref="Registrations"/> 自动推导，子类无需自行维护；
    /// 如需在批量工具调用中做安全性判定，强烈建议改用 <see cref="Registrations"/> 的 Descriptor。
    /// </summary>
    public IReadOnlySet<string> HandledTools =>
        Registrations.Select(r => r.Definition.Function.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
