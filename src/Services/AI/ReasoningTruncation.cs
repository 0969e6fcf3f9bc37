namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// thinking 文本截断（纯函数，无副作用）。
/// 完整 reasoning 直接全量写 UI 会巨长，先在此截断（保留开头 + 结尾并标注省略数）。
/// </summary>
public static class ReasoningTruncation
{
    public const int MaxChars = 2000;

    /// <summary>
    /// Head + Tail equals MaxChars. Example: 5,000 characters keep the first 200 and the last
    /// 1,800, with a marker saying 3,000 were omitted.
    /// </summary>
    private const int Tail = 1800;
    private const int Head = 200;

    /// <summary>
    /// 短文本原样返回；超过 MaxChars 则保留前 200 + 省略标注 + 后 1800。
    /// </summary>
    public static string? Truncate(string? reasoning)
    {
        if (string.IsNullOrEmpty(reasoning) || reasoning.Length <= MaxChars)
            return reasoning;
        int omitted = reasoning.Length - MaxChars;
        return reasoning[..Head]
               + $"\n\n[... {omitted} 字符已省略 ...]\n\n"
               + reasoning[^Tail..];
    }
}
