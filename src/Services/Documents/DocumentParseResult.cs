using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Documents;

/// <summary>
/// 文献内容统一解析结果。
/// </summary>
public class DocumentParseResult
{
    /// <summary>提取的纯文本（整篇拼接）。</summary>
    public string Content { get; set; } = "";

    /// <summary>文档元数据（标题 / 作者 / 关键词等）。</summary>
    public DocumentMetadata Metadata { get; set; } = new();

    /// <summary>原始文件路径（便于用户核对导入的是哪个文件）。</summary>
    public string FilePath { get; set; } = "";

    /// <summary>文件类型小写扩展名（.pdf / .docx / .doc / .txt）。</summary>
    public string FileType { get; set; } = "";

    /// <summary>解析是否成功。</summary>
    public bool Success { get; set; } = true;

    /// <summary>全部页文本在 <see cref="Content"/> 中的字符区间；非分页格式为空列表。</summary>
    public IReadOnlyList<CharSpan> PageSpans { get; set; } = System.Array.Empty<CharSpan>();

    /// <summary>解析失败时的用户可见原因。</summary>
    public string? Error { get; set; }

    /// <summary>非致命提示。</summary>
    public string? Warning { get; set; }

    /// <summary>是否为扫描件。true=需 OCR。</summary>
    public bool IsScanned { get; set; }

    /// <summary>本次是否真正走了 OCR 识别。</summary>
    public bool UsedOcr { get; set; }

    /// <summary>PDF 需要密码。</summary>
    public bool PasswordRequired { get; set; }

    /// <summary>解析结果对应的页数（普通文本为 0）。</summary>
    public int PageCount { get; set; }

    /// <summary>是否有可用文字。</summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Content);
}
