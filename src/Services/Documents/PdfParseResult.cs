using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Documents;

/// <summary>
/// PDF 解析的原始细分结果（承载"是否扫描""是否用了 OCR"等信息）。
/// 由 PdfTextExtractor 产出。
/// </summary>
public class PdfParseResult
{
    /// <summary>提取后的纯文本（可能为空）。</summary>
    public string Text { get; set; } = "";

    /// <summary>扫描页里是否用到 OCR 文字。</summary>
    public bool UsedOcr { get; set; }

    /// <summary>是否需要密码才能打开。</summary>
    public bool PasswordRequired { get; set; }

    /// <summary>是否超过文件大小护栏。</summary>
    public bool TooLarge { get; set; }

    /// <summary>PDF 页数。</summary>
    public int PageCount { get; set; }

    /// <summary>扫描页数量（需 OCR 才能读到文字的页）。</summary>
    public int ScannedPageCount { get; set; }

    /// <summary>用户可见错误（如扫描件无 OCR、加密文档）。</summary>
    public string? Error { get; set; }

    /// <summary>非致命提示（如 OCR 识别、页数截断）。</summary>
    public string? Warning { get; set; }

    /// <summary>
    /// Whitespace-only text counts as none, and Extract then sets Error. PageCount may exceed
    /// PageTexts.Count when page reading fails partway, while PageTexts and PageSpans stay the same
    /// length.
    /// </summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>每页提取文本（按页码顺序）。供分片把片段精确归属到所在页。</summary>
    public IReadOnlyList<string> PageTexts { get; set; } = System.Array.Empty<string>();

    /// <summary>每页在 <see cref="Text"/> 中的字符区间；与 <see cref="PageTexts"/> 等长且下标对应。</summary>
    public IReadOnlyList<CharSpan> PageSpans { get; set; } = System.Array.Empty<CharSpan>();

    /// <summary>PDF 元数据（标题/作者等）。</summary>
    public DocumentMetadata Metadata { get; set; } = new();
}
