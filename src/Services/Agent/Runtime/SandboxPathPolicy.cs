using System;
using System.IO;
using System.Text;

namespace AcademicPaperAssistant.Services.Agent.Runtime
{
    /// <summary>
    /// 子 Agent 沙箱目录策略（需求二：子 agent 永远在工作区内隔离执行）。
    ///
    /// 沙箱根目录固定为 `{工作区}\_sandbox\{名称}`，由主进程统一生成：
    ///   - 名称取自 LLM 传入的 sandbox 别名，再经此处净化，过滤路径穿越（`..`、盘符、分隔符）；
    ///   - 无合法名称则回退 `sub`；
    ///   - 最终解析结果再做一次 PathContainment 复核，不在 `_sandbox` 之下则改用自动生成的 `sub_{guid}`。
    /// 净化后的名称用于：沙箱目录名 + 日志里展示的 sub_agent_name。
    /// </summary>
    public static class SandboxPathPolicy
    {
        /// <summary>工作区内沙箱容器目录名。</summary>
        private const string SandboxFolder = "_sandbox";

        /// <summary>
        /// 净化名称为可用的沙箱目录名：
        ///   - 只取最后一段（吃掉 `a/b`、`..`、`a\b` 这类穿越）；
        ///   - 把盘符（`:`）与 .NET 定义的非法文件名字符（`/ \ : * ? " &lt; &gt; |` 等）替换为 `_`；
        ///   - 把 `..` 替换为 `_`，去掉前导/尾随的 `.` 与空格；
        ///   - 全空或仅剩点号时回退 `sub`，最长 48 字符防止目录名过长。
        /// </summary>
        public static string SanitizeName(string name)
        {
            // A null name is treated as empty.
            var s = (name ?? "").Trim();
            if (s.Length == 0) return "sub";
            // Example: "a\..\b" keeps "b", and "foo/" leaves nothing, which falls back to "sub".
            s = s.Replace('\\', '/');
            var slash = s.LastIndexOf('/');
            if (slash >= 0) s = s.Substring(slash + 1);
            if (string.IsNullOrWhiteSpace(s)) return "sub";

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                sb.Append(ch == ':' || Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);

            var result = sb.ToString();
            // Example: "..." is all dots and falls back to "sub".
            if (result.Length == 0 || result.Trim('.').Length == 0) return "sub";
            // Example: "a..b." becomes "a_b".
            result = result.Replace("..", "_").Trim(' ', '.');
            if (result.Length == 0) return "sub";
            return result.Length > 48 ? result.Substring(0, 48) : result;
        }

        /// <summary>
        /// 解析沙箱根目录，强制保证结果落在 `{工作区}\_sandbox` 之下。
        /// 名称已经过 SanitizeName，本方法不再负责过滤，只做一次独立的包含性复核。
        /// </summary>
        public static string ResolveRoot(string workspaceRoot, string name)
        {
            if (string.IsNullOrWhiteSpace(workspaceRoot))
                throw new ArgumentException("工作区根目录不能为空", nameof(workspaceRoot));
            var sandboxParent = Path.GetFullPath(Path.Combine(workspaceRoot, SandboxFolder));
            // Sanitizing leaves a single segment, so the candidate sits one level below
            // sandboxParent.
            var candidate = Path.GetFullPath(Path.Combine(sandboxParent, SanitizeName(name)));
            // 复核：无论名称怎么来，最终必须落在 _sandbox 内（默认防线）
            if (!PathContainment.IsUnder(sandboxParent, candidate))
                candidate = Path.Combine(sandboxParent, "sub_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            return candidate;
        }

        /// <summary>
        /// 判断沙箱目录是否可安全删除：必须是 `{工作区}\_sandbox` 的真子空间。
        /// （需求二：沙箱现场的清理绝不能触及工作区外的目录。）
        /// </summary>
        public static bool CanDelete(string workspaceRoot, string sandboxDir)
        {
            if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(sandboxDir))
                return false;
            // This is built the same way as in ResolveRoot, so any directory ResolveRoot returned
            // passes here.
            var sandboxParent = Path.GetFullPath(Path.Combine(workspaceRoot, SandboxFolder));
            return PathContainment.IsUnder(sandboxParent, sandboxDir);
        }
    }
}
