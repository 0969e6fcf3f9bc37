/*
 * Pure helpers over third-party MCP tool names: HiddenNames and IsBroken apply one suffix rule,
 * IsPlotTool classifies plot tools, and BlockReason builds the refusal text. While the suffix list
 * is empty, IsBroken is false for every name and HiddenNames returns an empty set.
 */
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 第三方 MCP 工具的传输层闸门。
    ///
    /// 这里只提供纯函数（注册集过滤 + 调用拒绝说明），由 MCP 客户端在建目录和转发
    /// 调用时各过一遍；两处共用同一份规则，工具目录与执行路由不会脱节。
    ///
    /// 规则按名称后缀命中，而不是工具名列表。
    /// </summary>
    public static class McpToolGate
    {
        /// <summary>
        /// 名称以这些后缀结尾的工具被视为输出损坏。当前清单为空，即不屏蔽任何工具。
        /// </summary>
        private static readonly string[] BrokenSuffixes = Array.Empty<string>();

        private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// 从候选工具名中筛出不暴露给模型的那些（按 <see cref="IsBroken"/> 判定，大小写不敏感）。
        /// </summary>
        public static HashSet<string> HiddenNames(IEnumerable<string> allNames)
        {
            // The set ignores case, so "Foo" and "foo" collapse into one entry.
            var hidden = new HashSet<string>(Comparer);
            // A null sequence yields an empty set.
            foreach (var name in allNames ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (IsBroken(name)) hidden.Add(name);
            }
            return hidden;
        }

        /// <summary>名称后缀落在 <see cref="BrokenSuffixes"/> 里的工具视为损坏。</summary>
        public static bool IsBroken(string name) =>
            !string.IsNullOrWhiteSpace(name)
            && BrokenSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));

        /// <summary>是不是 plot 容器的工具（可出图）。去掉 <c>tool_</c> 前缀后按 <c>plt_</c> 前缀判定。</summary>
        public static bool IsPlotTool(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Example: "tool_plt_bar" becomes "plt_bar" and counts as a plot tool, "plt_bar"
            // matches directly, and "tool_x" does not.
            var stripped = name.StartsWith("tool_", StringComparison.OrdinalIgnoreCase) ? name[5..] : name;
            return stripped.StartsWith("plt_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 调用被屏蔽的工具时返回给模型的说明。
        /// </summary>
        public static string BlockReason(string name) =>
            $"工具 '{name}' 已被宿主屏蔽（上游实现有缺陷，调用必然失败，换传参写法也绕不过）。"
            + "数据统计图请改用 run_python 直接写 matplotlib/seaborn 脚本（中文字体已由宿主兜底）；"
            + "出版级排版图可先用 find_tools 搜索其它 plt_ 绘图工具。";
    }
}
