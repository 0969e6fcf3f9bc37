/*
 * Keeps the current sandbox boundary (a normalized root, a network block and a subprocess block)
 * in an AsyncLocal. Enter checks and normalizes the root, and building the ToolSandboxScope swaps
 * the new state in while keeping the previous one. Dispose swaps that previous state back. This is
 * how nested scopes return to the outer boundary rather than to none. Because the value is an
 * AsyncLocal, it flows into async work started inside the scope. Changes made inside such work do
 * not flow back to the caller. With no active scope, every query reports no root and no blocks.
 */
using System.Threading;
using AcademicPaperAssistant.Services.Agent.Runtime;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 受限执行沙箱（PlanDesign §4.6）。
/// 通过 AsyncLocal 保存当前上下文的读写根目录与网络/子进程限制；
/// 文件/代码类 handler 通过 <c>ToolSandbox.…</c> 查询当前边界。
/// 父子隔离依赖 AsyncLocal 上下文流转。
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Enter"/> 规格化根目录，空根目录抛 <see cref="ArgumentException"/>。
/// <c>ToolSandbox.Swap</c> 与 <c>SandboxState</c> 的构造点仅为本程序集内部。
/// </para>
/// </remarks>
public static class ToolSandbox
{
    /// <summary>
    /// Null means no sandbox, and then CurrentStrict and both block flags read false.
    /// </summary>
    private static readonly AsyncLocal<SandboxState?> _current = new();

    /// <summary>当前上下文的读写根目录（已规格化；无上下文为 null）。</summary>
    public static string? CurrentRoot => _current.Value?.Root;

    /// <summary>是否存在受限上下文（无则静态调用方保持宿主兼容）。</summary>
    public static bool CurrentStrict => _current.Value is not null;

    /// <summary>当前上下文是否禁止网络（无上下文为 false）。</summary>
    public static bool CurrentBlockNetwork => _current.Value?.BlockNetwork ?? false;

    /// <summary>当前上下文是否禁止起子进程（无上下文为 false）。</summary>
    public static bool CurrentBlockSubprocess => _current.Value?.BlockSubprocess ?? false;

    /// <summary>
    /// 进入受限上下文，返回 IDisposable，dispose 时退出。
    /// 传入的目录会被规格化后作为读写根目录。
    /// </summary>
    public static ToolSandboxScope Enter(string root, bool blockNetwork = true, bool blockSubprocess = true)
    {
        // A blank root throws before any state is swapped.
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("沙箱根目录不能为空", nameof(root));

        return new ToolSandboxScope(
            Normalize(root),
            blockNetwork,
            blockSubprocess);
    }

    /// <summary>
    /// Returning the old value lets each caller restore exactly what it replaced.
    /// </summary>
    internal static SandboxState? Swap(SandboxState? state)
    {
        var previous = _current.Value;
        _current.Value = state;
        return previous;
    }

    /// <summary>给定路径是否位于根目录之下。</summary>
    public static bool IsWithin(string root, string path) =>
        PathContainment.IsUnder(root, path);

    private static string Normalize(string path) => PathContainment.Normalize(path);

    internal sealed record SandboxState(string Root, bool BlockNetwork, bool BlockSubprocess);
}

/// <summary>
/// ToolSandbox.Enter 返回的 IDisposable。退出时把 AsyncLocal 恢复成进入前的状态。
/// </summary>
public sealed class ToolSandboxScope : IDisposable
{
    private readonly ToolSandbox.SandboxState? _previous;
    private bool _disposed;

    /// <summary>
    /// Entering happens here in the constructor, so the sandbox is active as soon as Enter returns.
    /// </summary>
    internal ToolSandboxScope(string root, bool blockNetwork, bool blockSubprocess)
    {
        _previous = ToolSandbox.Swap(new ToolSandbox.SandboxState(root, blockNetwork, blockSubprocess));
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the saved state is not restored twice over a later
        // state.
        if (_disposed) return;
        _disposed = true;
        // The state saved at entry is restored, not null, so an inner scope hands back its outer
        // boundary.
        ToolSandbox.Swap(_previous);
    }
}
