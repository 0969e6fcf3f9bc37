/*
 * Holds a document's title, authors, year, subject and keywords as strings that default to empty,
 * never null.
 */
namespace AcademicPaperAssistant.Services.Documents;

/// <summary>
/// 文档元数据。
/// </summary>
public class DocumentMetadata
{
    public string Title { get; set; } = "";
    public string Authors { get; set; } = "";
    public string Year { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Keywords { get; set; } = "";
}
