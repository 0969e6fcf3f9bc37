using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 方案 3-B（2026-08-18）：工具层写动作台账。
    ///
    /// <para>
    /// 用户实测：AI 走 Bash 静默把论文替换成了 851 行的 main.tex——下一轮又把这个
    /// 错误文件当作要循环精调的对象。问题的价值正是"刚生成的产物被当成待处理对象"。
    /// 自动加载的"产物感知清单"（方案 3）能缓解，但**只覆盖显式说出路径 + 路径能被
    /// 解析到磁盘存在**的产物；而且精调工具本身可能静默改写一个文件——
    /// 台账里登记的就是这种"同一路径、内容换了"的情况。
    /// </para>
    /// <para>
    /// 所以补一条"没写文件就埋伏"的网：登记主启动器内置工具（<c>fs_apply_patch</c> /
    /// <c>fs_write</c> / <c>xl_save</c> / <c>doc_create</c>）写过的每个文件，新一轮
    /// 又提到这些路径时无条件提示。boost 工具里 bs_* / ce_* 已有 JSON 协议结果约束。
    /// </para>
    /// <para>
    /// 设计选择（过审计）：
    /// ① <b>写入即登记，不看成败</b>：只按工具名命中、再看产物文件是否存在于磁盘。"动了 = 存在"才有意义；
    /// ② <b>键规范化绝对路径</b>：AI 前后两轮用相对 / 正反斜杠 / 大小写不同的写法指同一文件时也能对上；
    /// ③ <b>鲜度窗口（2h）</b>：超窗口自动失效；
    /// ④ <b>台账只增不删</b>（进程内、线程安全），清理交给 TTL。
    /// </para>
    /// </summary>
    public static class WriteLedger
    {
        /// <summary>
        /// Keys are always `GetFullPath` output, and comparison ignores case. `C:\Paper\a.docx` and
        /// `c:\paper\A.DOCX` therefore hit the same entry.
        /// </summary>
        private static readonly Dictionary<string, Entry> _map = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new();

        /// <summary>AI 刚写过的文件还能"被记起"的回看窗口。</summary>
        public static readonly TimeSpan DefaultWindow = TimeSpan.FromHours(2);

        /// <summary>登记一次写入。<paramref name="tool"/> 仅用于诊断日志。path 为空或路径不可规范化时忽略。</summary>
        public static void Record(string path, string tool)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var norm = TryNormalize(path);
            if (norm == null) return;
            lock (_lock)
            {
                // A later write to the same path replaces the earlier entry, so the time and tool
                // always describe the most recent write. Nothing removes entries except `Reset`,
                // so the map grows with every distinct path written.
                _map[norm] = new Entry { Path = norm, WrittenAt = DateTime.UtcNow, Tool = tool ?? "" };
            }
            // 临时文件 3-B：顺带登记到"本会话临时产物"台账，供下一轮 per-turn tool 注册使用。
            // 过滤规则在 TempOutputService.Record 内部判定——非临时目录的写入会被静默跳过。
            AcademicPaperAssistant.Services.Agent.Tools.TempOutputService.Record(norm);
        }

        /// <summary>
        /// 最近写过且在窗口期内 → true；同时给出 (writtenAt, tool) 供上层格式化出"工具 X 在 T 刚写过这个文件"。
        /// 不存在 / 过期 / 路径为空 → false，调用方走兜底提示。
        /// </summary>
        public static bool IsRecentWrite(string path, out DateTime writtenAt, out string tool, TimeSpan? window = null)
        {
            writtenAt = default; tool = "";
            if (string.IsNullOrWhiteSpace(path)) return false;
            var norm = TryNormalize(path);
            if (norm == null) return false;
            var w = window ?? DefaultWindow;
            lock (_lock)
            {
                // Expired entries stay in the map, and age is checked only on read. The window is
                // inclusive: with the default 2h, an entry written exactly 2h ago still counts.
                if (_map.TryGetValue(norm, out var e) && (DateTime.UtcNow - e.WrittenAt) <= w)
                {
                    writtenAt = e.WrittenAt; tool = e.Tool;
                    return true;
                }
            }
            return false;
        }

        /// <summary>方便重载：调用方只关心"是不是刚写过"，不需要 tool 名（例如日志统计）。</summary>
        public static bool IsRecentWrite(string path, TimeSpan? window = null)
            => IsRecentWrite(path, out _, out _, window);

        /// <summary>把最近 <paramref name="window"/> 内的全部台账条目按时间倒序导出——调试面板 / 单测不关心单条工具调用细节时取快照用。</summary>
        public static IReadOnlyList<(string Path, DateTime WrittenAt, string Tool)> Recent(TimeSpan? window = null, int max = 20)
        {
            var w = window ?? DefaultWindow;
            lock (_lock)
            {
                // `max <= 0` yields an empty list. Ties in `WrittenAt` keep no defined order.
                return _map.Values
                    .Where(e => (DateTime.UtcNow - e.WrittenAt) <= w)
                    .OrderByDescending(e => e.WrittenAt)
                    .Take(max)
                    .Select(e => (e.Path, e.WrittenAt, e.Tool))
                    .ToList();
            }
        }

        /// <summary>测试 / 单测辅助：挪走全部条目（生产路径不调用）。</summary>
        public static void Reset()
        {
            lock (_lock) _map.Clear();
        }

        private static string? TryNormalize(string path)
        {
            // Relative paths resolve against the process working directory, so the same relative
            // text can map to different keys if that directory changes. Any exception from
            // `GetFullPath` yields null, which makes `Record` and `IsRecentWrite` ignore the path.
            try { return Path.GetFullPath(path); } catch { return null; }
        }

        private sealed class Entry
        {
            public string Path = "";
            public DateTime WrittenAt;
            public string Tool = "";
        }
    }
}
