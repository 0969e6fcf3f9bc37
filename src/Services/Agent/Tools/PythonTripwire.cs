/*
 * Creates a Python runner that hooks file, directory, process and socket entry points and
 * matplotlib font settings, then runs a target script through runpy, and it reads back the
 * JSON-lines event log that the runner appends to. Create writes the runner next to the script,
 * removes any earlier events file, and returns a TripwireSession holding the runner path, events
 * path and a base64 JSON config. The caller launches the runner with EnvValue in the LWT_TRIPWIRE
 * variable, and the runner exits with code 9 if that variable is missing. After the run,
 * ReadEvents and ReadWrittenFiles both parse that same events file into display lines or written
 * paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 瞭望塔 · run_python 运行时绊线。
///
/// 危险动作（删除 / 改名覆盖 / 复制到覆盖 / 递归删除 / 写盘符根）发生的那一刻运行时认不出上下文；
/// 模型真去用 shutil.move 那种它极易出错的写法、绕到正则够不着时，这一层是兜底。
///
/// 实现机制：宿主把生成的脚本包进一段 runner——runner 先装好钩子，再交棒给模型脚本。
/// runner 写进**脚本自己的目录**。
/// </summary>
public static class PythonTripwire
{
    /// <summary>运行时绊线的环境变量名，值为 base64(json)。</summary>
    public const string EnvName = "LWT_TRIPWIRE";

    /// <summary>runner 文件名。</summary>
    public const string RunnerFileName = "_lwt_tripwire.py";

    /// <summary>生成 runner 并返回会话；传入脚本（或子进程命令）的工作目录。</summary>
    public static TripwireSession? Create(
        string scriptPath, string workspaceDir, bool strict = false, bool blockNetwork = false,
        string? eventsPath = null)
    {
        // Any failure while building the session (no directory, IO error, serialization) is caught
        // below and turns into a null return, so callers must be ready for no session at all.
        try
        {
            // A null directory (for example a root path) throws here and ends up as a null return.
            // A bare file name gives an empty string instead, so the runner is written relative to
            // the current directory.
            var scriptDir = Path.GetDirectoryName(scriptPath)
                          ?? throw new InvalidOperationException("脚本路径无目录");
            // The runner always goes into the script's own directory and overwrites any runner
            // already there from an earlier call.
            var runnerPath = Path.Combine(scriptDir, RunnerFileName);
            // Default example: scriptPath C:\w\job.py gives C:\w\job.tripwire.jsonl beside the
            // script.
            eventsPath ??= Path.ChangeExtension(scriptPath, ".tripwire.jsonl");
            var eventsDir = Path.GetDirectoryName(eventsPath);
            // Directory.CreateDirectory throws on an empty string, and an events path with no
            // directory part yields one, so it is only called for a real directory.
            if (!string.IsNullOrWhiteSpace(eventsDir))
            {
                Directory.CreateDirectory(eventsDir);
            }

            // These keys are exactly the ones the runner reads. In strict mode block_net is forced
            // on, and the roots switch to StrictRoots, which leaves out the script directory and
            // the data base directory.
            var config = new Dictionary<string, object?>
            {
                ["target"] = scriptPath,
                ["events"] = eventsPath,
                ["roots"] = strict ? StrictRoots(workspaceDir) : AllowedRoots(scriptDir, workspaceDir),
                ["blocks"] = BlockedPrefixes(),
                ["strict"] = strict,
                ["block_net"] = blockNetwork || strict,
            };
            // The JSON is compact, and base64 keeps it as plain ASCII inside an environment
            // variable. The runner reverses this with b64decode followed by a UTF-8 decode.
            var json = JsonSerializer.SerializeToUtf8Bytes(config, new JsonSerializerOptions { WriteIndented = false });
            var envValue = Convert.ToBase64String(json);

            // Writes the runner source with no BOM. The runner normalizes roots and blocks with
            // normcase, and in the script a block raises PermissionError. Any other exception from
            // a check is swallowed so the original call still goes ahead.
            File.WriteAllText(runnerPath, BootstrapSource, new UTF8Encoding(false));
            // The runner opens the events file in append mode, so a file left from a previous run
            // would mix old events into this session. A failed delete is ignored and the run
            // proceeds anyway.
            try { File.Delete(eventsPath); } catch { }

            // The session carries only paths and the env value. Launching Python with RunnerPath
            // and EnvValue is up to the caller.
            return new TripwireSession(runnerPath, eventsPath, envValue);
        }
        catch (Exception)
        {
            // Null means no tripwire could be set up for this run.
            return null;
        }
    }

    /// <summary>
    /// These are the roots used when not in strict mode. Inside them, writes are recorded as write
    /// events. Outside them, every checked operation is logged, and recursive deletes are blocked.
    /// </summary>
    private static List<string> AllowedRoots(string scriptDir, string workspaceDir)
    {
        // The script directory, the app data base directory and the temp directory always count as
        // inside, even with no workspace given.
        var roots = new List<string?> { scriptDir, DataDirConfig.BaseDirectory, Path.GetTempPath() };
        if (!string.IsNullOrWhiteSpace(workspaceDir)) roots.Add(workspaceDir);
        // Blank entries are dropped, and duplicates differing only in case collapse to the first
        // one, matching Windows path rules.
        return roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase)!.ToList()!;
    }

    /// <summary>
    /// In strict mode any checked path outside these roots is blocked. Because the script directory
    /// is not added, writes next to the script are blocked unless it happens to lie under temp,
    /// python_cache or the workspace.
    /// </summary>
    private static List<string> StrictRoots(string workspaceDir)
    {
        // DataDirConfig.GetPath("python_cache") is allowed alongside temp, so it stays writable
        // under the sandbox.
        var roots = new List<string?> { Path.GetTempPath(), DataDirConfig.GetPath("python_cache") };
        if (!string.IsNullOrWhiteSpace(workspaceDir)) roots.Add(workspaceDir);
        // The same filtering as AllowedRoots: no blanks, and case-insensitive de-duplication.
        return roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase)!.ToList()!;
    }

    /// <summary>
    /// Any checked path under one of these prefixes is blocked in every mode. This check runs
    /// before the roots checks, so a block here wins even if the path also lies under an allowed
    /// root.
    /// </summary>
    private static List<string> BlockedPrefixes()
    {
        // The list includes the app's own base directory, so a script cannot write into the host's
        // install folder.
        var raw = new List<string?>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppDomain.CurrentDomain.BaseDirectory,
        };
        var pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        // The x86 Program Files folder is added only when this variable is set.
        if (!string.IsNullOrWhiteSpace(pf86)) raw.Add(pf86);
        // Empty folder paths from GetFolderPath are removed. This matters because an empty prefix
        // would normalize to the current directory in the runner.
        return raw.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase)!.ToList()!;
    }

    // ── runner 源码 ──
    // - _norm     : 路径规范化。关键一点 —— 用 path[4:] 去剥前缀，不能用 lstrip("\\\\?\\")：
    //               lstrip 按字符剥，会把 \\?\C:\WindowsPowerShell... 里本来合法的一串剥成乱码。
    // - _root_re  : 只认盘符根（c:\）。
    // - _emit     : 写事件行 + 【已拦截】时抛 PermissionError。
    // - _check    : 黑名单 + 四种模式（strict / 递归删除 / 项目内写入 / 项目外记录）。
    // - _plain    : 与 _norm 同逻辑但不压小写（保留大小写）；write 事件行用它。
    // - _guard    : 把若干函数包成「先 _check 再调原函数」；checker 抛异常时**放行**原调用
    //               （except: pass），绝不能因为守卫本身出错而把正常操作搞挂。
    private const string BootstrapSource = """
        # LWT run_python 运行时绊线（由宿主生成，请勿手改）。
        import base64
        import builtins
        import io
        import json
        import os
        import re
        import runpy
        import shutil
        import socket
        import subprocess
        import sys

        _real_open = builtins.open
        _root_re = re.compile(r"^[a-z]:\\$")


        def _norm(p):
            try:
                if isinstance(p, int):
                    return None
                if isinstance(p, bytes):
                    p = os.fsdecode(p)
                s = os.fspath(p)
            except Exception:
                return None
            s = str(s).replace("/", "\\")
            if s.startswith("\\\\?\\"):
                s = s[4:]
            try:
                s = os.path.abspath(s)
            except Exception:
                return None
            return os.path.normcase(s)


        def _plain(p):
            # 与 _norm 同逻辑但不压小写，给台账一个能看的原始路径
            try:
                s = os.fspath(p)
            except Exception:
                return None
            s = str(s).replace("/", "\\")
            if s.startswith("\\\\?\\"):
                s = s[4:]
            try:
                return os.path.abspath(s)
            except Exception:
                return None


        _raw_cfg = os.environ.get("LWT_TRIPWIRE")
        if not _raw_cfg:
            sys.stderr.write("LWT tripwire: 缺少 LWT_TRIPWIRE 配置\n")
            raise SystemExit(9)

        _cfg = json.loads(base64.b64decode(_raw_cfg).decode("utf-8"))
        TARGET = _cfg["target"]
        EVENTS = _cfg["events"]
        ROOTS = [x for x in (_norm(p) for p in _cfg.get("roots", [])) if x]
        BLOCKS = [x for x in (_norm(p) for p in _cfg.get("blocks", [])) if x]
        STRICT = bool(_cfg.get("strict", False))
        BLOCK_NET = bool(_cfg.get("block_net", False))


        def _under(path, prefixes):
            for pre in prefixes:
                if path == pre or path.startswith(pre.rstrip("\\") + "\\"):
                    return True
            return False


        def _emit(kind, op, path, why):
            try:
                with _real_open(EVENTS, "a", encoding="utf-8") as fh:
                    fh.write(json.dumps({"kind": kind, "op": op, "path": path, "why": why},
                                        ensure_ascii=False) + "\n")
            except Exception:
                pass
            if kind == "block":
                raise PermissionError(
                    "瞭望塔运行时保护拦下了这一步: %s (%s) -> %s。请改在当前项目目录内完成，或让用户手动操作。"
                    % (op, why, path))


        def _check(op, path, recursive=False, write=False):
            n = _norm(path)
            if not n:
                return
            if _under(n, BLOCKS):
                _emit("block", op, n, "系统保护目录")
            if STRICT and not _under(n, ROOTS):
                _emit("block", op, n, "沙箱禁止写入沙箱目录之外")
            if recursive and _root_re.match(n):
                _emit("block", op, n, "盘符根目录")
            if recursive and not _under(n, ROOTS):
                _emit("block", op, n, "递归删除越出项目目录")
            if not _under(n, ROOTS):
                _emit("log", op, n, "项目目录外的读写")
            elif write:
                _emit("write", op, _plain(path) or n, "写入项目内文件")


        def _guard(mod, name, checker):
            original = getattr(mod, name, None)
            if original is None:
                return

            def wrapper(*a, **kw):
                try:
                    checker(a, kw)
                except PermissionError:
                    raise
                except Exception:
                    pass
                return original(*a, **kw)

            wrapper.__name__ = name
            setattr(mod, name, wrapper)


        def _arg(a, kw, index, key):
            if key in kw:
                return kw[key]
            if len(a) > index:
                return a[index]
            return None


        # ── 文件写入 ──
        def _guarded_open(file, mode="r", *a, **kw):
            try:
                if isinstance(mode, str) and any(c in mode for c in "wax+"):
                    _check("open(mode=%s)" % mode, file, write=True)
            except PermissionError:
                raise
            except Exception:
                pass
            return _real_open(file, mode, *a, **kw)


        builtins.open = _guarded_open
        io.open = _guarded_open

        # os.open 是绕过 builtins.open 的低层入口；不补这一层，strict 沙箱里仍能越界写。
        _real_os_open = os.open


        def _guarded_os_open(file, flags, *a, **kw):
            try:
                write_flags = os.O_WRONLY | os.O_RDWR | os.O_CREAT | os.O_TRUNC | os.O_APPEND
                if isinstance(flags, int) and flags & write_flags:
                    _check("os.open(flags=%s)" % flags, file, write=True)
            except PermissionError:
                raise
            except Exception:
                pass
            return _real_os_open(file, flags, *a, **kw)


        os.open = _guarded_os_open

        # ── 删除 / 改名 / 建目录 ──
        _guard(os, "remove", lambda a, kw: _check("删除文件", _arg(a, kw, 0, "path")))
        _guard(os, "unlink", lambda a, kw: _check("删除文件", _arg(a, kw, 0, "path")))
        _guard(os, "rmdir", lambda a, kw: _check("删除目录", _arg(a, kw, 0, "path")))
        _guard(os, "removedirs", lambda a, kw: _check("递归删除目录", _arg(a, kw, 0, "name"), True))
        _guard(os, "mkdir", lambda a, kw: _check("创建目录", _arg(a, kw, 0, "path")))
        _guard(os, "makedirs", lambda a, kw: _check("创建目录", _arg(a, kw, 0, "name")))
        _guard(os, "rename", lambda a, kw: (_check("改名移走", _arg(a, kw, 0, "src")),
                                            _check("改名覆盖", _arg(a, kw, 1, "dst"), write=True)))
        _guard(os, "renames", lambda a, kw: (_check("改名移走", _arg(a, kw, 0, "old")),
                                             _check("改名覆盖", _arg(a, kw, 1, "dst"), write=True)))
        _guard(os, "replace", lambda a, kw: (_check("替换移走", _arg(a, kw, 0, "src")),
                                             _check("覆盖替换", _arg(a, kw, 1, "dst"), write=True)))
        _guard(os, "link", lambda a, kw: _check("创建硬链接", _arg(a, kw, 1, "newpath")))
        _guard(os, "symlink", lambda a, kw: _check("创建符号链接", _arg(a, kw, 1, "newpath")))

        _guard(shutil, "rmtree", lambda a, kw: _check("递归删除", _arg(a, kw, 0, "path"), True))
        _guard(shutil, "move", lambda a, kw: (_check("移动移走", _arg(a, kw, 0, "src")),
                                              _check("移动覆盖", _arg(a, kw, 1, "dst"), write=True)))
        for _fn in ("copy", "copy2", "copyfile", "copytree", "copystat"):
            _guard(shutil, _fn, lambda a, kw: _check("复制写入", _arg(a, kw, 1, "dst"), write=True))

        # ── 只记录不拦 ──
        _PopenInit = subprocess.Popen.__init__


        def _popen_init(self, *a, **kw):
            if STRICT:
                _emit("block", "子进程", str(_arg(a, kw, 0, "args"))[:200], "沙箱禁止启动子进程")
            try:
                _emit("log", "子进程", str(_arg(a, kw, 0, "args"))[:200], "脚本内启动子进程")
            except Exception:
                pass
            _PopenInit(self, *a, **kw)


        subprocess.Popen.__init__ = _popen_init


        def _strict_subprocess(a, kw):
            if STRICT:
                _emit("block", "子进程", str(_arg(a, kw, 0, "command"))[:200], "沙箱禁止启动子进程")


        _guard(os, "system", _strict_subprocess)
        _guard(os, "popen", _strict_subprocess)


        def _strict_startfile(a, kw):
            if STRICT:
                _emit("block", "打开外部程序", str(_arg(a, kw, 0, "filepath"))[:200], "沙箱禁止打开外部程序")


        _guard(os, "startfile", _strict_startfile)

        _connect = socket.socket.connect


        def _guarded_connect(self, addr):
            if STRICT or BLOCK_NET:
                _emit("block", "外连网络", json.dumps(str(addr), ensure_ascii=False),
                      "沙箱禁止联网" if STRICT else "当前配置禁止 run_python 联网")
            try:
                _emit("net", "外连网络", json.dumps(str(addr), ensure_ascii=False), "脚本发起网络连接")
            except Exception:
                pass
            return _connect(self, addr)


        socket.socket.connect = _guarded_connect

        _connect_ex = socket.socket.connect_ex


        def _guarded_connect_ex(self, addr):
            if STRICT or BLOCK_NET:
                _emit("block", "外连网络", json.dumps(str(addr), ensure_ascii=False),
                      "沙箱禁止联网" if STRICT else "当前配置禁止 run_python 联网")
            try:
                _emit("net", "外连网络", json.dumps(str(addr), ensure_ascii=False), "脚本发起网络连接")
            except Exception:
                pass
            return _connect_ex(self, addr)


        socket.socket.connect_ex = _guarded_connect_ex

        # ── 中文字体保底 ──
        # matplotlib 默认字体没有中文字形（中文全是豆腐），而且字体回退有两套语义、必须分开兜：
        #   1) rcParams 的 font.sans-serif 链不做逐字形回退，只有链上第一个可用族生效，
        #      所以中文要排在链首（追加到链尾等于没做）；seaborn 的 set_theme/set_style 还会把
        #      整条链重置成 Arial 链，于是守住 RcParams._set 这个唯一写入出口。
        #   2) 单个 Text 显式点名西文字体时会绕过 rcParams —— figrecipe/scitex 的样式器就是这么干；
        #      只有 Text 级别的族列表才逐字形回退，所以把中文追加到尾部（拉丁仍用原点名的字体）。
        # 脚本自己点名宋体/黑体等中文族时一律不干涉。
        _SANS_CANDIDATES = ("Microsoft YaHei", "SimHei", "DengXian", "Noto Sans CJK SC",
                            "Source Han Sans SC", "WenQuanYi Micro Hei")
        _SERIF_CANDIDATES = ("SimSun", "STSong", "KaiTi", "STFangsong", "Noto Serif CJK SC",
                             "Source Han Serif SC")
        _CJK_HINTS = ("yahei", "simhei", "simsun", "nsimsum", "kaiti", "stkaiti", "fangsong",
                      "stfangsong", "dengxian", "cjk", "han", "hei", "song", "kai", "sun",
                      "ming", "zhong", "yuan", "fang", "wenquanyi", "noto sans sc", "noto serif sc")


        def _has_cjk(names):
            for name in names:
                low = str(name).lower()
                if any(h in low for h in _CJK_HINTS):
                    return True
            return False


        def _install_cjk_fonts():
            import matplotlib
            import matplotlib.font_manager as font_manager
            import matplotlib.text

            installed = {f.name for f in font_manager.fontManager.ttflist}
            heads = {
                "font.sans-serif": tuple(f for f in _SANS_CANDIDATES if f in installed),
                "font.serif": tuple(f for f in _SERIF_CANDIDATES if f in installed),
            }
            fallback = []
            for names in heads.values():
                for name in names:
                    if name not in fallback:
                        fallback.append(name)
            if not fallback:
                return

            def fix_chain(key, val):
                head = heads.get(key)
                if head is None or not isinstance(val, (list, tuple)):
                    return val
                names = list(val)
                if not names or _has_cjk(names):
                    return val
                return [f for f in head if f not in names] + names

            orig_rc_set = matplotlib.RcParams._set

            def cjk_rc_set(self, key, val):
                try:
                    val = fix_chain(key, val)
                except Exception:
                    pass
                return orig_rc_set(self, key, val)

            matplotlib.RcParams._set = cjk_rc_set

            orig_set_fontfamily = matplotlib.text.Text.set_fontfamily

            def cjk_set_fontfamily(self, fontname):
                try:
                    if isinstance(fontname, str):
                        if fontname not in fallback:
                            fontname = [fontname] + fallback
                    elif isinstance(fontname, (list, tuple)):
                        names = list(fontname)
                        fontname = names + [f for f in fallback if f not in names]
                except Exception:
                    pass
                return orig_set_fontfamily(self, fontname)

            matplotlib.text.Text.set_fontfamily = cjk_set_fontfamily

            rc = matplotlib.rcParams
            for key, head in heads.items():
                if head:
                    rc[key] = list(head) + [c for c in rc[key] if c not in head]
            rc["axes.unicode_minus"] = False


        try:
            _install_cjk_fonts()
        except ImportError:
            pass
        except Exception as _ex:
            sys.stderr.write("LWT 中文字体保底未生效: %r\n" % (_ex,))

        # ── 交棒给模型脚本 ──
        sys.argv = [TARGET] + sys.argv[1:]
        runpy.run_path(TARGET, run_name="__main__")
        """;
}

/// <summary>一次 run_python 的绊线会话。</summary>
public sealed class TripwireSession
{
    /// <summary>
    /// ReadEvents never returns more than this many display lines.
    /// </summary>
    private const int MaxEvents = 8;
    /// <summary>
    /// ReadWrittenFiles stops after this many distinct paths.
    /// </summary>
    private const int MaxWrittenFiles = 60;

    /// <summary>
    /// The file to run with Python in place of the script itself. The runner then hands control to
    /// the script path stored in the config.
    /// </summary>
    public string RunnerPath { get; }
    public string EventsPath { get; }
    /// <summary>
    /// Must be placed in the LWT_TRIPWIRE environment variable of the Python process, otherwise the
    /// runner exits immediately with code 9.
    /// </summary>
    public string EnvValue { get; }

    /// <summary>
    /// Internal, so sessions outside this assembly come only from PythonTripwire.Create.
    /// </summary>
    internal TripwireSession(string runnerPath, string eventsPath, string envValue)
    {
        RunnerPath = runnerPath;
        EventsPath = eventsPath;
        EnvValue = envValue;
    }

    /// <summary>台账：脚本在项目目录内写入的文件（原始路径，去重，最多 60 条）。</summary>
    public List<string> ReadWrittenFiles()
    {
        // Paths come from write events with their original case kept. Matching ignores case, so
        // C:\W\a.csv and c:\w\A.csv count once, under the spelling seen first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        // Lines are in the order the runner appended them, so the result keeps the order of first
        // writes.
        foreach (var line in ReadEventLines())
        {
            // Block, log and net lines, as well as malformed JSON, come back empty and are
            // skipped.
            var path = ParseWrittenPath(line);
            if (string.IsNullOrWhiteSpace(path)) continue;
            if (!seen.Add(path)) continue;
            result.Add(path);
            // Stops at 60 entries even if later lines hold new paths.
            if (result.Count >= MaxWrittenFiles) break;
        }
        return result;
    }

    /// <summary>拦截优先读出本次调用里的事件（最多 8 条）。</summary>
    public List<string> ReadEvents()
    {
        // Parse turns write events and unparsable lines into empty strings, which are filtered out
        // here, so only block, net and log lines remain.
        var lines = ReadEventLines()
            .Select(Parse)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        // Blocked lines move to the front, each group keeping its file order, and then the list is
        // cut to 8. Example: 10 log lines followed by 1 block line returns the block line first,
        // then the first 7 log lines.
        return lines
            .Where(e => e!.StartsWith("[已拦截]"))
            .Concat(lines.Where(e => !e!.StartsWith("[已拦截]")))
            .Take(MaxEvents)
            .ToList()!;
    }

    /// <summary>
    /// Shared by both readers. Blank lines are removed, and each remaining line is expected to be
    /// one JSON object.
    /// </summary>
    private List<string> ReadEventLines()
    {
        try
        {
            // No file means the runner never emitted an event, or never ran, and this reads as no
            // events rather than an error.
            if (!File.Exists(EventsPath)) return new List<string>();
            return File.ReadAllLines(EventsPath)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();
        }
        catch (Exception)
        {
            // A read failure, such as the file being locked, also returns an empty list, so
            // callers cannot tell it apart from a quiet run.
            return new List<string>();
        }
    }

    /// <summary>台账解析只取 write 事件的 path，不走 Parse（那是人读展示文案）。</summary>
    private static string ParseWrittenPath(string jsonLine)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;
            // GetProperty throws when "kind" is missing, and the catch below turns that into an
            // empty result.
            if (root.GetProperty("kind").GetString() != "write") return "";
            // A null or missing path also becomes an empty string, which ReadWrittenFiles skips.
            return root.TryGetProperty("path", out var pathEl) ? pathEl.GetString() ?? "" : "";
        }
        catch
        {
            return "";
        }
    }

    private static string Parse(string jsonLine)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;
            var kind = root.GetProperty("kind").GetString();
            // Write events belong only to the written-files list, so they never show up among the
            // display lines.
            if (kind == "write") return "";
            var op = root.TryGetProperty("op", out var opEl) ? opEl.GetString() : "";
            var path = root.TryGetProperty("path", out var pathEl) ? pathEl.GetString() : "";
            var why = root.TryGetProperty("why", out var whyEl) ? whyEl.GetString() : "";
            // "log" and any unrecognized kind both fall through to the generic record tag.
            var tag = kind switch { "block" => "已拦截", "net" => "联网", _ => "记录" };
            // Example: kind block, op 递归删除, why 盘符根目录, path c:\ produces "[已拦截] 递归删除: 盘符根目录 c:\",
            // whose prefix ReadEvents uses to put blocks first.
            return $"[{tag}] {op}: {why} {path}";
        }
        catch
        {
            // Malformed lines give an empty string, which ReadEvents filters out.
            return "";
        }
    }
}
