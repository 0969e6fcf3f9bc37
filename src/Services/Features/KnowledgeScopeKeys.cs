/*
 * Defines the scope key strings and checks or normalises incoming keys.
 */
namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 知识库作用域标识常量。
    ///
    /// 知识条目/分块上的 scope_id 在查询时区分不同作用域；
    /// 下列字符串是作用域的标识键。
    /// </summary>
    public static class KnowledgeScopeKeys
    {
        public const string Academic = "academic";
        public const string Office = "office";
        public const string All = "all";
        public const string Auto = "auto";

        /// <summary>
        /// Only Academic and Office count as known.
        /// </summary>
        public static readonly string[] Known = { Academic, Office };

        /// <summary>
        /// Matching is exact and case-sensitive, so All, Auto and any other key fail and normalise
        /// to Academic.
        /// </summary>
        public static bool IsValid(string? key)
            => !string.IsNullOrWhiteSpace(key) && Array.Exists(Known, k => k == key);

        /// <summary>未识别的 key 退回 academic：让历史数据/旧调用方的写入总有去处。</summary>
        public static string Normalize(string? key) => IsValid(key) ? key! : Academic;
    }
}
