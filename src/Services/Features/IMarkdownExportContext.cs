/*
 * Shared export state: diagram image caches, current options, the document part and body being
 * written, a cell run-property override and the Markdown base path.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Markdown 转 Word 过程中的共享状态（缓存、选项、当前文档部件），由 MarkdownToWordService 显式实现。
/// </summary>
public interface IMarkdownExportContext
{
    Dictionary<string, byte[]>? MermaidCache { get; }
    Dictionary<string, byte[]>? EmfCache { get; }
    MarkdownToWordService.ExportOptions CurrentOptions { get; }
    RunProperties? CellRunPropsOverride { get; set; }
    MainDocumentPart CurrentMainDocPart { get; set; }
    Body CurrentBody { get; set; }
    string? CurrentMarkdownBasePath { get; set; }
}
