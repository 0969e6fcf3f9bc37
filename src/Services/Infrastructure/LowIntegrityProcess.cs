using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 以低完整性级（Low IL）启动子进程（Windows）：复制当前令牌、把完整性级降为 Low，
/// 再用 CreateProcessAsUser 挂起启动、放进 Job（有配额时）后恢复运行，标准输出 / 错误经管道读回。
/// 工作目录先打上 Low 强制标签，使脚本仍能在其中写产物。
/// 非 Windows 或任一步失败时 <see cref="Start"/> 返回 null，调用方回落到普通启动。
/// </summary>
public sealed class LowIntegrityProcess : IDisposable
{
    private IntPtr _process;
    private readonly ProcessJobObject? _job;

    public StreamReader Stdout { get; }
    public StreamReader Stderr { get; }
    /// <summary>进程是否已放进带配额的 Job。</summary>
    public bool JobAssigned { get; }

    private LowIntegrityProcess(IntPtr process, StreamReader stdout, StreamReader stderr, ProcessJobObject? job, bool jobAssigned)
    {
        _process = process;
        Stdout = stdout;
        Stderr = stderr;
        _job = job;
        JobAssigned = jobAssigned;
    }

    public static bool IsSupported => OperatingSystem.IsWindows();

    public int ExitCode => GetExitCodeProcess(_process, out var code) ? (int)code : -1;

    public static LowIntegrityProcess? Start(string fileName, string arguments, string workingDirectory,
        Dictionary<string, string> environment, PythonJobLimits? jobLimits, out string? error)
    {
        error = null;
        if (!IsSupported)
        {
            error = "低完整性启动仅 Windows 支持";
            return null;
        }
        IntPtr token = IntPtr.Zero, lowToken = IntPtr.Zero, sid = IntPtr.Zero;
        IntPtr outRead = IntPtr.Zero, outWrite = IntPtr.Zero, errRead = IntPtr.Zero, errWrite = IntPtr.Zero,
            inRead = IntPtr.Zero, inWrite = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ASSIGN_PRIMARY, out token)
                || !DuplicateTokenEx(token, 0, IntPtr.Zero, 2 /*SecurityImpersonation*/, 1 /*TokenPrimary*/, out lowToken)
                || !ConvertStringSidToSid("S-1-16-4096", out sid))
                return Fail(out error, "令牌复制失败");
            var label = new TOKEN_MANDATORY_LABEL { Label = new SID_AND_ATTRIBUTES { Sid = sid, Attributes = SE_GROUP_INTEGRITY } };
            var labelSize = Marshal.SizeOf<TOKEN_MANDATORY_LABEL>() + GetLengthSid(sid);
            if (!SetTokenInformation(lowToken, 25 /*TokenIntegrityLevel*/, ref label, (uint)labelSize))
                return Fail(out error, "设置低完整性级失败");

            LabelDirectoryLow(workingDirectory);

            var sa = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), bInheritHandle = true };
            if (!CreatePipe(out outRead, out outWrite, ref sa, 0) || !CreatePipe(out errRead, out errWrite, ref sa, 0)
                || !CreatePipe(out inRead, out inWrite, ref sa, 0))
                return Fail(out error, "创建管道失败");
            SetHandleInformation(outRead, HANDLE_FLAG_INHERIT, 0);
            SetHandleInformation(errRead, HANDLE_FLAG_INHERIT, 0);
            SetHandleInformation(inWrite, HANDLE_FLAG_INHERIT, 0);

            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                dwFlags = STARTF_USESTDHANDLES,
                hStdInput = inRead,
                hStdOutput = outWrite,
                hStdError = errWrite,
            };
            var cmd = new StringBuilder("\"" + fileName + "\" " + arguments);
            var envBlock = Marshal.StringToHGlobalUni(BuildEnvironmentBlock(environment));
            PROCESS_INFORMATION pi;
            try
            {
                if (!CreateProcessAsUser(lowToken, null, cmd, IntPtr.Zero, IntPtr.Zero, true,
                        CREATE_SUSPENDED | CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT,
                        envBlock, workingDirectory, ref si, out pi))
                    return Fail(out error, "CreateProcessAsUser 失败");
            }
            finally { Marshal.FreeHGlobal(envBlock); }

            var job = ProcessJobObject.TryCreate(jobLimits, out _);
            var assigned = job != null && job.Assign(pi.hProcess, out _);
            ResumeThread(pi.hThread);
            CloseHandle(pi.hThread);

            // 子进程已继承写端，父进程这边关掉，读到 EOF 才会在子进程退出时出现。
            CloseHandle(outWrite); outWrite = IntPtr.Zero;
            CloseHandle(errWrite); errWrite = IntPtr.Zero;
            CloseHandle(inRead); inRead = IntPtr.Zero;
            CloseHandle(inWrite); inWrite = IntPtr.Zero;

            var stdout = new StreamReader(new FileStream(new SafeFileHandle(outRead, true), FileAccess.Read), Encoding.UTF8);
            var stderr = new StreamReader(new FileStream(new SafeFileHandle(errRead, true), FileAccess.Read), Encoding.UTF8);
            outRead = errRead = IntPtr.Zero;
            return new LowIntegrityProcess(pi.hProcess, stdout, stderr, job, assigned);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
        finally
        {
            foreach (var h in new[] { token, lowToken, outRead, outWrite, errRead, errWrite, inRead, inWrite })
                if (h != IntPtr.Zero) CloseHandle(h);
            if (sid != IntPtr.Zero) LocalFree(sid);
        }
    }

    private static LowIntegrityProcess? Fail(out string? error, string what)
    {
        error = what + ": " + Marshal.GetLastWin32Error();
        return null;
    }

    /// <summary>等待进程退出；取消时抛 OperationCanceledException（不结束进程，由调用方 Terminate）。</summary>
    public async Task WaitForExitAsync(CancellationToken ct = default)
    {
        while (WaitForSingleObject(_process, 0) != 0)
            await Task.Delay(50, ct).ConfigureAwait(false);
    }

    /// <summary>结束进程（及 Job 内全部进程）。</summary>
    public void Terminate()
    {
        try { _job?.Terminate(1); } catch { }
        if (_process != IntPtr.Zero) TerminateProcess(_process, 1);
    }

    public void Dispose()
    {
        Stdout.Dispose();
        Stderr.Dispose();
        _job?.Dispose();
        if (_process != IntPtr.Zero) CloseHandle(_process);
        _process = IntPtr.Zero;
    }

    private static string BuildEnvironmentBlock(Dictionary<string, string> env)
    {
        var sb = new StringBuilder();
        foreach (var kv in env.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\0');
        return sb.Append('\0').ToString();
    }

    /// <summary>给目录加 Low 强制标签（可继承），失败不影响启动：进程只是不能在那里写。</summary>
    private static void LabelDirectoryLow(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor("S:(ML;OICI;NW;;;LW)", 1, out var sd, IntPtr.Zero)) return;
        try
        {
            if (GetSecurityDescriptorSacl(sd, out _, out var sacl, out _))
                SetNamedSecurityInfo(dir, 1 /*SE_FILE_OBJECT*/, LABEL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, sacl);
        }
        finally { LocalFree(sd); }
    }

    private const uint TOKEN_DUPLICATE = 0x2, TOKEN_QUERY = 0x8, TOKEN_ADJUST_DEFAULT = 0x80, TOKEN_ASSIGN_PRIMARY = 0x1;
    private const uint SE_GROUP_INTEGRITY = 0x20;
    private const uint HANDLE_FLAG_INHERIT = 0x1;
    private const int STARTF_USESTDHANDLES = 0x100;
    private const uint CREATE_SUSPENDED = 0x4, CREATE_NO_WINDOW = 0x08000000, CREATE_UNICODE_ENVIRONMENT = 0x400;
    private const uint LABEL_SECURITY_INFORMATION = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    private struct SID_AND_ATTRIBUTES { public IntPtr Sid; public uint Attributes; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_MANDATORY_LABEL { public SID_AND_ATTRIBUTES Label; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_ATTRIBUTES { public int nLength; public IntPtr lpSecurityDescriptor; public bool bInheritHandle; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attrs, int impersonation, int type, out IntPtr newToken);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSidToSid(string sid, out IntPtr psid);
    [DllImport("advapi32.dll")] private static extern int GetLengthSid(IntPtr sid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref TOKEN_MANDATORY_LABEL info, uint length);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, IntPtr env, string? cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr sd, IntPtr size);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetSecurityDescriptorSacl(IntPtr sd, out bool present, out IntPtr sacl, out bool defaulted);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint SetNamedSecurityInfo(string name, int type, uint info, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SECURITY_ATTRIBUTES sa, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(IntPtr h, uint mask, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(IntPtr h, uint code);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr h);
}
