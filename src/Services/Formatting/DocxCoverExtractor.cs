/*
 * Produces a cover-only DOCX by copying a template and cutting its body down to the elements
 * before the first detected boundary. Extract scans top-level body elements in order and stops at
 * the first section break, page break or structural heading seen after some content, then removes
 * everything from that point on. It strips all section properties from the kept part and appends a
 * single cloned one, so the output has one section. IsCoverEndTitle and ReadText supply the text
 * tests, and the Result object reports the boundary kind, the kept paragraph count and any
 * warnings.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>
/// 从完整 DOCX 模板中安全提取“目录之前”的封面页装帧。
///
/// 设计原则：
/// 1. 先复制模板，不修改原始文件；
/// 2. 只处理 WordprocessingDocument 的主文档正文元素层级；
/// 3. 既支持独立分节符之后的目录，也支持封面文字与目录同段、用 sectPr 分节的模板；
/// 4. 保留调用方在模板输出层已经设置的节属性（页边距、纸张等）。
/// </summary>
public static class DocxCoverExtractor
{
    /// <summary>
    /// Summary returned by Extract; Warnings is filled when no boundary or no section properties
    /// are found.
    /// </summary>
    public sealed class Result
    {
        public int ParagraphCount { get; set; }
        public string Boundary { get; set; } = "";
        public List<string> Warnings { get; } = new();
    }

    public static Result Extract(string templateDocxPath, string outputCoverPath)
    {
        if (!File.Exists(templateDocxPath)) throw new FileNotFoundException("模板 DOCX 不存在。", templateDocxPath);
        // Paths are compared after full-path normalisation and case-insensitively, so "a.docx" and
        // "A.DOCX" in the same folder are rejected too.
        if (string.Equals(Path.GetFullPath(templateDocxPath), Path.GetFullPath(outputCoverPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("封面输出路径不能与模板文件相同。");

        File.Copy(templateDocxPath, outputCoverPath, overwrite: true);
        var result = new Result();
        using var document = WordprocessingDocument.Open(outputCoverPath, true);
        var body = document.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("模板 DOCX 不包含有效正文。");

        var children = body.ChildElements.ToList();
        // Prefers the first paragraph-level sectPr, falling back to the last body-level one; it is
        // cloned because every original sectPr is removed further down.
        var sectionFromPackage = children.OfType<Paragraph>()
            .Select(p => p.ParagraphProperties?.SectionProperties)
            .FirstOrDefault(section => section != null)
            ?? body.Elements<SectionProperties>().LastOrDefault();
        SectionProperties? sectionTemplate = sectionFromPackage?.CloneNode(true) as SectionProperties;

        // 边界识别：一级标题化正文（摘要/目录/第N章 等）之前都视为封面区。
        var boundaryIndex = -1;
        var boundaryReason = "";
        var sawContent = false;
        for (var i = 0; i < children.Count; i++)
        {
            var child = children[i];
            // Tables count as content but can never end the cover themselves.
            if (child is Table) { sawContent = true; continue; }
            if (child is not Paragraph paragraph) continue;

            var text = ReadText(paragraph).Trim();
            if (text.Length > 0) sawContent = true;

            var section = paragraph.ParagraphProperties?.SectionProperties;
            // A sectPr on the first element, or before any text, does not end the cover; the
            // boundary is i + 1, so the paragraph carrying the break stays.
            if (section != null && sawContent && i > 0)
            {
                sectionTemplate = section.CloneNode(true) as SectionProperties;
                boundaryIndex = i + 1;
                boundaryReason = "分节符";
                break;
            }
            var pageBreak = paragraph.Descendants<Break>().FirstOrDefault(b => b.Type?.Value == BreakValues.Page);
            if (pageBreak != null && sawContent)
            {
                // The page break is deleted so the cover does not end with an empty page, while
                // its paragraph is kept.
                pageBreak.Remove();
                boundaryIndex = i + 1;
                boundaryReason = "分页符";
                break;
            }
            // The first three elements are never tested, and boundary i drops the heading itself.
            if (sawContent && i > 2 && IsCoverEndTitle(text))
            {
                boundaryIndex = i;
                boundaryReason = "结构标题：" + text;
                break;
            }
        }

        if (boundaryIndex < 0)
        {
            result.Warnings.Add("未识别到封面分节/分页边界，已保留整个模板内容；请检查提取结果。");
            boundaryIndex = children.Count;
            boundaryReason = "未识别边界（保留全文）";
        }

        // Removes from the end backwards; body-level sectPr is skipped here and removed below
        // together with the rest.
        for (var i = children.Count - 1; i >= boundaryIndex; i--)
        {
            if (children[i] is SectionProperties) continue;
            children[i].Remove();
        }
        // Nested sectPr inside kept elements would start extra sections, so they are removed.
        foreach (var child in children.Take(Math.Clamp(boundaryIndex, 0, children.Count)))
            foreach (var section in child.Descendants<SectionProperties>().ToList())
                section.Remove();

        foreach (var section in body.Elements<SectionProperties>().ToList()) section.Remove();

        if (sectionTemplate != null)
        {
            // Dropping the section type leaves the single remaining section without a break type
            // such as next page.
            sectionTemplate.RemoveAllChildren<SectionType>();
            body.AppendChild(sectionTemplate);
        }
        else
        {
            result.Warnings.Add("封面节属性缺失，输出可能没有正确页面尺寸/页边距。");
        }

        result.ParagraphCount = body.Elements<Paragraph>().Count();
        result.Boundary = boundaryReason;
        document.MainDocumentPart!.Document.Save();
        return result;
    }

    private static bool IsCoverEndTitle(string text)
    {
        var compact = text.Trim();
        // Text longer than 50 characters is treated as body text, not a heading.
        if (compact.Length == 0 || compact.Length > 50) return false;
        // "第3章" or "1 Introduction" match, while "12 5" does not, because a digit follows the
        // space.
        return Regex.IsMatch(compact, @"^(摘\s*要|ABSTRACT|中文摘要|英文摘要|目\s*录|参考文献|致\s*谢|附\s*录|第\s*[一二三四五六七八九十百\d]+\s*[章篇]|\d+\s+(?![\d年月日])\S|[一二三四五六七八九十]+、|[（(][一二三四五六七八九十]+[）)])", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Joins every Text node, so text split across runs such as "摘" and "要" reads as one string.
    /// </summary>
    private static string ReadText(Paragraph paragraph) =>
        string.Concat(paragraph.Descendants<Text>().Select(text => text.Text)).Trim();
}
