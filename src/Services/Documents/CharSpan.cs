namespace AcademicPaperAssistant.Services.Documents;

/// <summary>
/// 整篇解析文本中的半开字符区间 [Start, End)，用于记录每页在拼接结果中的位置。
/// </summary>
public readonly record struct CharSpan(int Start, int End)
{
    /// <summary>
    /// Blank pages get Start equal to End, so they report as empty.
    /// </summary>
    public bool IsEmpty => End <= Start;
    public int Length => End - Start;
}
