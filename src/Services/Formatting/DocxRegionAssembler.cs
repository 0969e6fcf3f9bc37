/*
 * Copies a body DOCX to a new output file and splices the bodies of separate DOCX parts into it:
 * the cover and front parts go before the body's first block, and the back parts go before the
 * body's final section properties. Apply drives the run and hands each part to InsertPart.
 * InsertPart opens the source, merges styles and numbering, clones the source blocks and rewires
 * their relationship ids so images, hyperlinks and sub-parts resolve in the target. It then closes
 * the part with a section-break paragraph built from the source's last section. Missing or empty
 * sources are skipped and reported as warnings in the Result.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using AcademicPaperAssistant.Models.Formatting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>
/// 将封面/前置/后置件装配到正文 DOCX 上。
/// </summary>
public static class DocxRegionAssembler
{
    /// <summary>
    /// Namespace of the r:id, r:embed and r:link attributes; ImportRelationships matches attributes
    /// on it and SetRelationshipId writes back under it.
    /// </summary>
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Outcome of one Apply call: Inserted counts only parts that were fully spliced in, and
    /// Warnings collects skip and numbering notices for the caller.
    /// </summary>
    public sealed class Result
    {
        public int Inserted { get; set; }
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// The full-path comparison ignores case, so "A.docx" and "a.docx" in the same folder are
    /// rejected; File.Copy with overwrite false throws if the output already exists. Front order is
    /// the cover first, then FrontParts in list order.
    /// </summary>
    public static Result Apply(string bodyPath, string outputPath, FormatProfile profile)
    {
        if (string.Equals(Path.GetFullPath(bodyPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("输出路径不能覆盖输入文件。");
        File.Copy(bodyPath, outputPath, overwrite: false);
        var result = new Result();
        var front = new List<FormatPartProfile>();
        if (profile.Cover != null) front.Add(profile.Cover);
        front.AddRange(profile.FrontParts ?? new List<FormatPartProfile>());
        var back = profile.BackParts ?? new List<FormatPartProfile>();

        using var target = WordprocessingDocument.Open(outputPath, true);
        var body = target.MainDocumentPart?.Document?.Body
            ?? throw new InvalidDataException("正文 DOCX 不包含有效正文。");

        // Both are read before anything is inserted. bodySection is the body-level section that
        // lays out the final section, and bodyAnchor is the first real block, which is null for an
        // empty body.
        var bodySection = body.Elements<SectionProperties>().LastOrDefault();
        var bodyAnchor = body.ChildElements.FirstOrDefault(e => e is not SectionProperties);

        // Every front part goes before the same anchor, so each lands after the previous one;
        // cover, A, B yields cover, A, B, then the body.
        foreach (var part in front)
            InsertPart(target, body, part, bodyAnchor, result);
        // A copy of the body's final section properties closes the body's own section, so the back
        // parts do not take over its tail; it is taken out again when no back part was inserted.
        var bodyEnd = back.Count > 0 && bodySection != null && bodyAnchor != null
            ? bodySection.InsertBeforeSelf(new Paragraph(new ParagraphProperties((SectionProperties)bodySection.CloneNode(true))))
            : null;
        // Snapshot of the counter, used to tell whether any back part actually landed.
        var insertedBeforeBack = result.Inserted;
        // Back parts go before the body-level section properties; when there are none, InsertPart
        // falls back to the same lookup and ends up appending.
        foreach (var part in back)
            InsertPart(target, body, part, bodySection, result);
        if (result.Inserted == insertedBeforeBack) bodyEnd?.Remove();

        // This warning is raised only when no part at all was inserted, front or back.
        if (result.Inserted == 0)
            result.Warnings.Add("没有可装配的封面/前后置件；请检查 FormatProfile 的 SourcePath。");
        target.MainDocumentPart!.Document.Save();
        return result;
    }

    /// <summary>
    /// With a null anchor it inserts before the target's last body-level section properties, or
    /// appends when there are none. The counter is bumped only after the section break is placed.
    /// </summary>
    private static void InsertPart(
        WordprocessingDocument target,
        Body targetBody,
        FormatPartProfile part,
        OpenXmlElement? anchor,
        Result result)
    {
        if (string.IsNullOrWhiteSpace(part.SourcePath))
        {
            result.Warnings.Add($"件 {part.Id} 未声明 sourcePath，已跳过。");
            return;
        }

        var sourcePath = Path.GetFullPath(part.SourcePath);
        if (!File.Exists(sourcePath))
        {
            result.Warnings.Add($"件 {part.Id} 源文件不存在，已跳过: {sourcePath}");
            return;
        }

        using var source = WordprocessingDocument.Open(sourcePath, false);
        var sourceBody = source.MainDocumentPart?.Document?.Body;
        if (sourceBody == null)
        {
            result.Warnings.Add($"件 {part.Id} 没有有效正文，已跳过。");
            return;
        }

        CopyMissingStyles(source, target);
        CopyNumberingIfMissing(source, target, part, result);
        // The source's body-level section properties carry its final section layout, which becomes
        // this part's section break.
        SectionProperties? partSection = sourceBody.Elements<SectionProperties>().LastOrDefault()?.CloneNode(true) as SectionProperties;
        var children = sourceBody.ChildElements
            .Where(e => e is not SectionProperties)
            .Select(e => e.CloneNode(true))
            .ToList();
        // Section breaks nested in paragraphs are stripped, so each part collapses into a single
        // section in the target.
        foreach (var child in children)
            foreach (var section in child.Descendants<SectionProperties>().ToList())
                section.Remove();

        // Ids are rewritten on the clones before they join the target, so the inserted blocks
        // never point at source relationship ids.
        foreach (var child in children)
            ImportRelationships(source, target, child);

        var insertBefore = anchor ?? targetBody.Elements<SectionProperties>().LastOrDefault();
        if (insertBefore != null)
        {
            // Repeated InsertBeforeSelf on one anchor keeps the source order.
            foreach (var child in children)
                insertBefore.InsertBeforeSelf(child);
        }
        else
        {
            foreach (var child in children)
                targetBody.AppendChild(child);
        }

        // Word 的节属性落在“节末”。partSection 代表当前件的版式，
        // 因此必须挂在同一件的最后一个块之后；不能挂到正文开头/前一件之前。
        var sectionBreak = BuildSectionBreak(partSection, source, target);
        if (insertBefore != null)
            insertBefore.InsertBeforeSelf(sectionBreak);
        else
            targetBody.AppendChild(sectionBreak);

        result.Inserted++;
    }

    /// <summary>
    /// Returns a paragraph whose properties hold the section, which marks the end of the part in
    /// Word's section-at-end model. A source with no section properties still gets an empty section
    /// with a next-page type.
    /// </summary>
    private static Paragraph BuildSectionBreak(
        SectionProperties? sourceSection,
        WordprocessingDocument source,
        WordprocessingDocument target)
    {
        SectionProperties section = sourceSection?.CloneNode(true) as SectionProperties
            ?? new SectionProperties();

        // 未声明节类型时从新页开始；不继承源件自己的页码编号设置。
        section.RemoveAllChildren<PageNumberType>();
        // This runs first so that references to dropped headers and footers are gone before the
        // section type is positioned.
        CopyVisualHeaderFooterReferences(section, source, target);
        if (section.GetFirstChild<SectionType>() == null)
            InsertSectionType(section, new SectionType { Val = SectionMarkValues.NextPage });

        return new Paragraph(new ParagraphProperties(section));
    }

    /// <summary>The section type goes after the header, footer and note references, as the schema orders them.</summary>
    internal static void InsertSectionType(SectionProperties section, SectionType sectionType)
    {
        // For example, with a header reference, a footer reference and a page size, the type lands
        // after the footer reference and before the page size.
        var lastLeading = section.ChildElements.LastOrDefault(e =>
            e is HeaderReference or FooterReference or FootnoteProperties or EndnoteProperties);
        if (lastLeading != null)
            lastLeading.InsertAfterSelf(sectionType);
        else
            section.PrependChild(sectionType);
    }


    /// <summary>
    /// Each kept reference gets a fresh header or footer part in the target. If two references
    /// share one source id, two copies are made. ToList is needed because references are removed
    /// while looping.
    /// </summary>
    private static void CopyVisualHeaderFooterReferences(
        SectionProperties section,
        WordprocessingDocument source,
        WordprocessingDocument target)
    {
        var sourceMain = source.MainDocumentPart!;
        var targetMain = target.MainDocumentPart!;

        foreach (var reference in section.Elements<HeaderReference>().ToList())
        {
            var sourcePart = ResolveHeader(sourceMain, reference.Id?.Value);
            if (sourcePart?.Header == null || !ShouldKeepHeaderFooter(sourcePart.Header))
            {
                reference.Remove();
                continue;
            }

            var newPart = targetMain.AddNewPart<HeaderPart>();
            newPart.Header = (Header)sourcePart.Header.CloneNode(true);
            ImportRelationships(sourcePart, newPart, newPart.Header);
            newPart.Header.Save();
            // The reference now points to the new part through the target main part's relationship
            // id.
            reference.Id = targetMain.GetIdOfPart(newPart);
        }

        foreach (var reference in section.Elements<FooterReference>().ToList())
        {
            var sourcePart = ResolveFooter(sourceMain, reference.Id?.Value);
            if (sourcePart?.Footer == null || !ShouldKeepHeaderFooter(sourcePart.Footer))
            {
                reference.Remove();
                continue;
            }

            var newPart = targetMain.AddNewPart<FooterPart>();
            newPart.Footer = (Footer)sourcePart.Footer.CloneNode(true);
            ImportRelationships(sourcePart, newPart, newPart.Footer);
            newPart.Footer.Save();
            reference.Id = targetMain.GetIdOfPart(newPart);
        }
    }

    /// <summary>
    /// Returns null for a blank id or when the related part is not a header; ResolveFooter does the
    /// same for footers.
    /// </summary>
    private static HeaderPart? ResolveHeader(MainDocumentPart main, string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return main.Parts.FirstOrDefault(p => p.RelationshipId == id).OpenXmlPart as HeaderPart;
    }

    private static FooterPart? ResolveFooter(MainDocumentPart main, string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return main.Parts.FirstOrDefault(p => p.RelationshipId == id).OpenXmlPart as FooterPart;
    }


    /// <summary>
    /// DrawingML pictures, VML images and shapes, and inline or anchored drawings all count as
    /// visual content.
    /// </summary>
    private static bool HasVisualContent(OpenXmlElement element)
    {
        return element.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Any()
            || element.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Any()
            || element.Descendants<DocumentFormat.OpenXml.Vml.Shape>().Any()
            || element.Descendants<DocumentFormat.OpenXml.Vml.Rectangle>().Any()
            || element.Descendants<DocumentFormat.OpenXml.Vml.Line>().Any()
            || element.Descendants<DocumentFormat.OpenXml.Vml.Oval>().Any()
            || element.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>().Any()
            || element.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>().Any();
    }

    /// <summary>
    /// Keeps any header or footer with drawings. Otherwise it needs visible text, and it drops the
    /// footer when a PAGE or NUMPAGES field shows only digits and spaces. A field with cached text
    /// "12" is dropped, but "Page 12" or "- 12 -" is kept.
    /// </summary>
    private static bool ShouldKeepHeaderFooter(OpenXmlElement element)
    {
        if (HasVisualContent(element)) return true;

        var visibleText = string.Concat(element.Descendants<Text>().Select(t => t.Text)).Trim();
        if (visibleText.Length == 0) return false;

        // Drop page-number-only headers/footers inherited from the source part.
        if (element.Descendants<FieldCode>().Any(code =>
                Regex.IsMatch(code.Text ?? "", @"\b(PAGE|NUMPAGES)\b", RegexOptions.IgnoreCase))
            && Regex.IsMatch(visibleText, @"^[\d\s]*$"))
            return false;

        return true;
    }

    /// <summary>
    /// Adds only styles whose id is not already in the target, compared without case, so the body's
    /// existing definitions win; a styles part is created when the target has none.
    /// </summary>
    private static void CopyMissingStyles(WordprocessingDocument source, WordprocessingDocument target)
    {
        var sourceStyles = source.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (sourceStyles == null) return;
        var targetPart = target.MainDocumentPart!.StyleDefinitionsPart
            ?? target.MainDocumentPart.AddNewPart<StyleDefinitionsPart>();
        var targetStyles = targetPart.Styles ?? new Styles();
        if (targetPart.Styles == null) targetPart.Styles = targetStyles;
        var existing = targetStyles.Elements<Style>()
            .Select(s => s.StyleId?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var style in sourceStyles.Elements<Style>())
        {
            var id = style.StyleId?.Value;
            if (string.IsNullOrWhiteSpace(id) || existing.Contains(id)) continue;
            targetStyles.AppendChild(style.CloneNode(true));
            existing.Add(id);
        }
        targetStyles.Save(targetPart);
    }

    /// <summary>
    /// The whole source numbering table is cloned only when the source body uses list numbering and
    /// the target has no numbering of its own.
    /// </summary>
    private static void CopyNumberingIfMissing(
        WordprocessingDocument source,
        WordprocessingDocument target,
        FormatPartProfile part,
        Result result)
    {
        var sourceNumbering = source.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        if (sourceNumbering == null
            || source.MainDocumentPart?.Document?.Body?.Descendants<NumberingProperties>().Any() != true)
        {
            return;
        }

        var targetNumberingPart = target.MainDocumentPart!.NumberingDefinitionsPart;
        if (targetNumberingPart?.Numbering == null)
        {
            targetNumberingPart = target.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>();
            targetNumberingPart.Numbering = (Numbering)sourceNumbering.CloneNode(true);
            targetNumberingPart.Numbering.Save(targetNumberingPart);
            return;
        }

        // 不能直接替换整个编号表；用户侧模板/正文可能已有自己的列表定义。
        result.Warnings.Add($"件 {part.Id} 含自动编号，目标文档已有编号定义；未合并，列表编号可能需要人工核对。");
    }

    private static void ImportRelationships(
        WordprocessingDocument source,
        WordprocessingDocument target,
        OpenXmlElement element)
    {
        ImportRelationships(source.MainDocumentPart!, target.MainDocumentPart!, element);
    }

    /// <summary>
    /// Finds every relationship attribute on the element and its descendants. It re-adds each
    /// internal related part to targetPart and each external target as a new relationship, then
    /// writes the new id back. Ids with no match in the source are left unchanged.
    /// </summary>
    private static void ImportRelationships(
        OpenXmlPart sourcePart,
        OpenXmlPart targetPart,
        OpenXmlElement element)
    {
        var candidates = new List<OpenXmlElement> { element };
        candidates.AddRange(element.Descendants());

        // The list is built before any rewriting, so setting attributes does not disturb the
        // enumeration.
        var issues = candidates
            .SelectMany(e => e.GetAttributes().Select(a => (Element: e, Attr: a)))
            .Where(x => string.Equals(x.Attr.NamespaceUri, RelationshipsNamespace, StringComparison.Ordinal)
                     && x.Attr.LocalName is "id" or "embed" or "link")
            .ToList();

        foreach (var issue in issues)
        {
            var oldId = issue.Attr.Value;
            if (string.IsNullOrWhiteSpace(oldId)) continue;

            var sourceRelPart = sourcePart.Parts
                .FirstOrDefault(p => p.RelationshipId == oldId).OpenXmlPart;
            if (sourceRelPart != null)
            {
                try
                {
                    // If AddPart throws, the exception is swallowed and the same id is looked up
                    // among the external relationships.
                    var newRelPart = targetPart.AddPart(sourceRelPart);
                    SetRelationshipId(issue.Element, issue.Attr.LocalName, targetPart.GetIdOfPart(newRelPart));
                    continue;
                }
                catch (Exception)
                {
                }
            }

            var externalRel = sourcePart.ExternalRelationships
                .FirstOrDefault(r => r.Id == oldId);
            if (externalRel != null)
            {
                // Hyperlinks are recreated as hyperlink relationships, while any other external
                // target keeps its original relationship type.
                if (externalRel.RelationshipType.EndsWith("/hyperlink", StringComparison.OrdinalIgnoreCase))
                {
                    var newHyper = targetPart.AddHyperlinkRelationship(externalRel.Uri, isExternal: true);
                    SetRelationshipId(issue.Element, issue.Attr.LocalName, newHyper.Id);
                }
                else
                {
                    var newExternal = targetPart.AddExternalRelationship(
                        externalRel.RelationshipType, externalRel.Uri);
                    SetRelationshipId(issue.Element, issue.Attr.LocalName, newExternal.Id);
                }
            }
        }
    }

    /// <summary>
    /// Writes the attribute under the relationships namespace, replacing the old value for that
    /// name.
    /// </summary>
    private static void SetRelationshipId(OpenXmlElement element, string localName, string value)
    {
        element.SetAttribute(new OpenXmlAttribute(localName, RelationshipsNamespace, value));
    }
}
