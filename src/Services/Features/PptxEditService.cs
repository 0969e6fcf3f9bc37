/*
 * Opens a .pptx file on disk and either reports on it or edits it in place, according to an
 * operation name and an argument dictionary. ExecuteAsync parses the arguments, resolves the path,
 * and dispatches. Read-only operations open the package read-only. Edit operations go through
 * EditInPlace, which opens it writable and hands the document to one edit method; each edit method
 * saves the parts it touched. Slide indexes always follow the presentation's slide-id list
 * (GetOrderedSlideParts), and shape and image indexes follow the filtered order that GetSlide
 * prints, so indexes read from get_slide can be passed straight to the editing operations.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Services.Infrastructure;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Path = System.IO.Path;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using Picture = DocumentFormat.OpenXml.Presentation.Picture;
using TextBody = DocumentFormat.OpenXml.Presentation.TextBody;
using ShapeProperties = DocumentFormat.OpenXml.Presentation.ShapeProperties;
using NonVisualShapeProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties;
using NonVisualShapeDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeDrawingProperties;
using Offset = DocumentFormat.OpenXml.Drawing.Offset;
using Extents = DocumentFormat.OpenXml.Drawing.Extents;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Stateless feature service: every member except FeatureId and ExecuteAsync is static, and each
/// call opens and closes its own document.
/// </summary>
public class PptxEditService : IFeatureService
{
    /// <summary>
    /// Slide size in EMU; AddSlide uses these two values only to size the full-slide white
    /// background rectangle.
    /// </summary>
    private const long SlideW = 12192000L;
    private const long SlideH = 6858000L;

    public string FeatureId => "pptx_edit";

    /// <summary>
    /// Help text returned verbatim by list_operations, one "- **key**: text" line per entry; the
    /// keys match the operation names handled in the switch in ExecuteAsync.
    /// </summary>
    private static readonly Dictionary<string, string> OpDocs = new()
    {
        ["get_structure"] = "列出所有幻灯片结构(不含风格信息，推荐用 get_info)",
        ["get_slide"] = "读取单个幻灯片详情：slide_index, 所有形状(类型/文本/位置/大小)",
        ["replace_text"] = "替换指定幻灯片上指定形状的文本：slide_index, shape_index, new_text",
        ["replace_text_all"] = "全局文本查找替换：find_text, replace_text",
        ["delete_slide"] = "删除指定幻灯片：slide_index",
        ["add_slide"] = "追加空白幻灯片：title(可选)",
        ["reorder_slide"] = "移动幻灯片：from_index, to_index",
        ["replace_image"] = "替换幻灯片上的图片：slide_index, image_index(从get_slide获取), new_image_path",
        ["apply_theme"] = "全局替换配色(遍历所有形状修改填充色和文字色)：theme(预设名或JSON)",
        ["add_textbox"] = "在指定幻灯片上新增文本框：slide_index, text, left_cm, top_cm, width_cm, height_cm, font_size",
        ["get_info"] = "【推荐】查看PPT完整信息：幻灯片结构+占位符类型+风格提取(配色/字体)。替代 get_structure",
        ["make_template"] = "将现有PPTX转为可填充模板：自动识别每页的标题/正文/图片区域并标注占位符，另存为 *_template.pptx。参数：filepath(必填), outputPath(可选)",
        ["list_operations"] = "列出所有可用操作及说明（本列表）",
    };

    /// <summary>
    /// Every outcome, including validation failures reported by the edit methods, comes back as a
    /// message string; only missing filepath/operation, a missing file, or an exception produces a
    /// Fail result.
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // 参数解析：支持 Dictionary<string,object> 和位置参数
            string? filepath = null, operation = null;
            Dictionary<string, object>? args = null;

            // Dictionary form: filepath and operation are read from the top level, and the
            // operation's own arguments come either from a JSON string under params_json or from
            // the same dictionary.
            if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> p0)
            {
                filepath = GetStr(p0, "filepath");
                operation = GetStr(p0, "operation");
                // params 嵌套在 params_json 字段内
                if (p0.TryGetValue("params_json", out var pj) && pj != null)
                {
                    // Values deserialized from params_json arrive as JsonElement, which is why
                    // GetInt and GetDouble check for JsonElement numbers first.
                    var pjStr = pj.ToString();
                    if (!string.IsNullOrWhiteSpace(pjStr))
                        args = JsonSerializer.Deserialize<Dictionary<string, object>>(pjStr);
                }
                // 如果没有 params_json，则用整个 p0 作为 args
                args ??= p0;
            }
            else
            {
                // Positional form supplies only filepath and operation and leaves args null.
                filepath = parameters.Length > 0 ? parameters[0]?.ToString() : null;
                operation = parameters.Length > 1 ? parameters[1]?.ToString() : null;
            }

            if (string.IsNullOrWhiteSpace(filepath))
                return ServiceResult.Fail("请提供 filepath（.pptx 文件路径）");
            if (string.IsNullOrWhiteSpace(operation))
                return ServiceResult.Fail("请提供 operation（调 list_operations 查看可用操作）");

            // A filepath is still required before this point, even though list_operations never
            // opens the file.
            if (operation == "list_operations")
                return ServiceResult.Ok(string.Join("\n", OpDocs.Select(kv => $"- **{kv.Key}**: {kv.Value}")));

            // A path rejected by ResolvePptxPath comes back as an empty string, so it fails the
            // File.Exists check below with a "file not found" message.
            var resolved = ResolvePptxPath(filepath);
            if (!File.Exists(resolved)) return ServiceResult.Fail("文件不存在: " + resolved);

            // Edit operations are wrapped in lambdas so that EditInPlace controls when the
            // writable document is opened and disposed; get_info, get_structure, get_slide and
            // make_template open the file themselves.
            var result = operation switch
            {
                "get_info" => GetInfo(resolved),
                "get_structure" => GetStructure(resolved),
                "get_slide" => GetSlide(resolved, args),
                "replace_text" => EditInPlace(resolved, d => ReplaceText(d, args)),
                "replace_text_all" => EditInPlace(resolved, d => ReplaceTextAll(d, args)),
                "delete_slide" => EditInPlace(resolved, d => DeleteSlide(d, args)),
                "add_slide" => EditInPlace(resolved, d => AddSlide(d, args)),
                "reorder_slide" => EditInPlace(resolved, d => ReorderSlide(d, args)),
                "replace_image" => EditInPlace(resolved, d => ReplaceImage(d, args)),
                "apply_theme" => EditInPlace(resolved, d => ApplyTheme(d, args)),
                "add_textbox" => EditInPlace(resolved, d => AddTextBox(d, args)),
                "make_template" => MakeTemplate(resolved, args),
                _ => "未知操作: " + operation + "。调 list_operations 查看可用操作。",
            };
            // An unknown operation name also lands here, so its error text is returned as an Ok
            // result.
            return ServiceResult.Ok(result);
        }
        catch (Exception ex)
        {
            // Any exception from opening or editing the package is logged and turned into a Fail
            // result that carries the exception.
            LoggerService.LogError("[PptxEdit]", ex);
            return ServiceResult.Fail("操作失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Lists every slide in display order as "[index] title | type | placeholder tags", then judges
    /// whether the deck as a whole has any typed placeholders.
    /// </summary>
    private static string GetStructure(string path)
    {
        // 模板评估：是否含标准占位符(type有值)
        bool hasPlaceholder = false;

        using var doc = PresentationDocument.Open(path, false);
        var slides = GetOrderedSlideParts(doc.PresentationPart!);
        // Legend for the tags below: <type> is a placeholder with text, [type] is an empty
        // placeholder, txt is a text shape with no placeholder, and <pic> is a picture.
        var lines = new List<string> { $"共 {slides.Count} 张幻灯片:\n", "格式: [序号] 标题 | 类型 | 占位符(<有文本> [空] txt=无标记)" };

        for (int i = 0; i < slides.Count; i++)
        {
            var sld = slides[i].Slide;
            var st = sld?.CommonSlideData?.ShapeTree;
            if (st == null) continue;

            // 获取幻灯片标题
            var title = GetFirstText(sld);
            // The title is the first text found in shape-tree order, cut to 60 characters plus
            // "..." (a 75-character text shows its first 60 characters).
            var displayTitle = string.IsNullOrWhiteSpace(title) ? "(无标题)" : (title.Length > 60 ? title[..60] + "..." : title);

            var shapes = new List<string>();
            foreach (var shape in st.Elements<Shape>())
            {
                var phType = GetPlaceholderType(shape);
                var hasText = !string.IsNullOrWhiteSpace(shape.TextBody?.InnerText);

                // Placeholders are listed even when empty, while non-placeholder shapes appear
                // only if they have text; shapes with neither are skipped.
                if (phType != null)
                {
                    // 有标准占位符
                    hasPlaceholder = true;
                    shapes.Add(hasText ? $"<{phType}>" : $"[{phType}]");
                }
                else if (hasText)
                {
                    // 无标准占位符但有文字 = txt
                    shapes.Add("txt");
                }
            }

            // 图片形状
            foreach (var _ in st.Elements<Picture>())
            {
                // Pictures are tagged after all shapes, so the tag order does not match the
                // z-order of the shape tree.
                shapes.Add("<pic>");
            }

            // 类型标记
            var typeTag = ClassifySlideByPlaceholders(st);

            // hasPlaceholder is set once by any slide, so a single typed placeholder anywhere
            // counts the whole deck as fillable.
            lines.Add($"[{i}] {displayTitle} | {typeTag} | {string.Join(" ", shapes)}");
        }

        // 模板评估
        if (!hasPlaceholder)
        {
            // Reached only when no slide has any shape with a typed placeholder.
            lines.Add($"\n⚠️ 模板评估: 无标准占位符(全为txt)，不适合用templatePath填充。建议: 下载含占位符的.pptx模板，或直接用内置主题(theme参数)生成");
        }
        else
        {
            lines.Add($"\n✅ 模板评估: 含标准占位符，可用于templatePath填充");
        }

        return string.Join("\n", lines);
    }

    // 获取风格信息
    private static string GetInfo(string path)
    {
        // Structure report first, then a style summary sampled from the first three slides.
        var sb = new StringBuilder();
        sb.AppendLine(GetStructure(path));
        sb.AppendLine();

        // A failure while sampling style replaces only the style section; the structure text
        // already appended is kept.
        try
        {
            using var doc = PresentationDocument.Open(path, false);
            var slides = GetOrderedSlideParts(doc.PresentationPart!);

            var allFills = new List<string>();
            var allFonts = new List<(string Name, int Size, string Color)>();
            var bgColors = new List<string>();

            // 采样前3页
            int sampleCount = Math.Min(3, slides.Count);
            // Only shapes directly in the shape tree of the first three slides are sampled;
            // pictures and nested content are not read.
            for (int i = 0; i < sampleCount; i++)
            {
                var sld = slides[i].Slide;
                var st = sld?.CommonSlideData?.ShapeTree;
                if (st == null) continue;

                foreach (var shape in st.Elements<Shape>())
                {
                    // Only a direct solid fill given as an explicit RGB hex counts; theme or
                    // scheme colours leave fill null and are ignored.
                    var fill = shape.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>()
                        ?.GetFirstChild<RgbColorModelHex>()?.Val?.Value;
                    if (!string.IsNullOrWhiteSpace(fill))
                    {
                        bgColors.Add(fill);
                        allFills.Add(fill);
                    }

                    if (!string.IsNullOrWhiteSpace(shape.TextBody?.InnerText))
                    {
                        // Only the first run-properties element in each text body is used, so a
                        // shape with mixed formatting reports its first run's font, size and
                        // colour.
                        var rpr = shape.TextBody.Descendants<DocumentFormat.OpenXml.Drawing.RunProperties>().FirstOrDefault();
                        var font = rpr?.GetFirstChild<LatinFont>()?.Typeface;
                        var size = rpr?.FontSize?.Value ?? 0;
                        var color = rpr?.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>()
                            ?.GetFirstChild<RgbColorModelHex>()?.Val?.Value ?? "";
                        if (!string.IsNullOrWhiteSpace(font))
                            allFonts.Add((font, size, color));
                    }
                }
            }

            // The "background" is simply the first explicit RGB fill met in sampling order, or N/A
            // if there is none.
            var bg = bgColors.FirstOrDefault() ?? "N/A";

            // 分析字体
            var titleFont = allFonts.OrderByDescending(f => f.Size).FirstOrDefault();
            // The title font is the sampled entry with the largest size. The body font is the most
            // frequent typeface among sizes above 0 and below 2000 hundredths of a point; for
            // example, entries (A,1800),(A,1600),(B,1400) give A.
            var bodyFont = allFonts.Where(f => f.Size > 0 && f.Size < 2000)
                .GroupBy(f => f.Name).OrderByDescending(g => g.Count()).FirstOrDefault();

            // 强调色（非灰色）
            var accentColors = allFills.Where(c => !IsGrayHex(c) && c != bg)
                .Distinct().Take(2).ToList();

            sb.AppendLine("风格信息:");
            sb.AppendLine($"  背景色: #{bg}");
            // Sizes are in hundredths of a point, and integer division truncates: 2450 prints as
            // 24pt.
            if (titleFont.Name != null)
                sb.AppendLine($"  标题字体: {titleFont.Name} ({titleFont.Size / 100}pt, #{titleFont.Color})");
            // Body size is the mean of that typeface group's sizes, e.g. 1800 and 1600 average
            // 1700, which prints as 17pt.
            if (bodyFont != null)
                sb.AppendLine($"  正文字体: {bodyFont.Key} (约{bodyFont.Average(f => f.Size) / 100:F0}pt)");
            // Accent colours are up to two distinct sampled fills that are neither gray by
            // IsGrayHex nor equal to the background value.
            if (accentColors.Count > 0)
                sb.AppendLine($"  强调色: #{string.Join(", #", accentColors)}");
        }
        catch
        {
            // The style section fails as a whole; partial results gathered before the exception
            // are not printed.
            sb.AppendLine("风格信息: 提取失败");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Treats a hex colour as gray when every pair of its RGB channels differs by less than 30.
    /// Inputs that are too short or unparsable count as gray, which keeps them out of the accent
    /// list.
    /// </summary>
    private static bool IsGrayHex(string hex)
    {
        if (hex.Length < 6) return true;
        try
        {
            int r = Convert.ToInt32(hex[..2], 16);
            int g = Convert.ToInt32(hex[2..4], 16);
            int b = Convert.ToInt32(hex[4..6], 16);
            // Example: "808A90" gives 128,138,144; the differences are 10, 6 and 16, all below 30,
            // so it is gray, while "2E75B6" (46,117,182) is not.
            return Math.Abs(r - g) < 30 && Math.Abs(g - b) < 30 && Math.Abs(r - b) < 30;
        }
        catch { return true; }
    }

    /// <summary>读 Shape 的 placeholder type（区分 Title/Body/sldNum/ftr 等）。
    /// 无 PlaceholderShape 子元素返 null。</summary>
    private static string? GetPlaceholderType(Shape shape)
    {
        var nvPr = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties;
        var ph = nvPr?.GetFirstChild<PlaceholderShape>();
        if (ph?.Type?.Value == null) return null;
        // Both the enum-style names and the short XML forms map to the same label, so the tag does
        // not depend on which text the value's ToString yields. Unlisted types are lowercased as
        // they are.
        return ph.Type.Value.ToString() switch
        {
            "Title" or "ctrTitle" or "CenteredTitle" => "title",
            "SubTitle" or "subTitle" => "subtitle",
            "Body" or "body" => "body",
            "Picture" or "pic" => "pic",
            "SlideNumber" or "sldNum" => "sldNum",
            "ftr" or "Footer" => "footer",
            "Date" or "dt" => "date",
            "Table" => "table",
            "Chart" => "chart",
            "Object" => "obj",
            "ClipArt" => "clip",
            _ => ph.Type.Value.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>按占位符分布识别页面类型：
    /// - title + subtitle 无 body → 封面页
    /// - title 无 body（无 subtitle）→ 节标题/分隔页
    /// - 含 title 或 body → 内容页
    /// - 其余 → 其他</summary>
    private static string ClassifySlideByPlaceholders(ShapeTree st)
    {
        // Only shapes carrying a typed placeholder feed the set; plain text boxes never affect the
        // classification.
        var phSet = new HashSet<string>();
        foreach (var shape in st.Elements<Shape>())
        {
            var ph = GetPlaceholderType(shape);
            if (ph != null) phSet.Add(ph);
        }
        bool hasTitle = phSet.Contains("title");
        bool hasSubtitle = phSet.Contains("subtitle");
        bool hasBody = phSet.Contains("body");
        // Example: {title, subtitle} is a cover; {title} alone is a section page; {title, body} or
        // {body} is a content page; {sldNum, footer} is "other".
        if (hasTitle && hasSubtitle && !hasBody) return "封面页";
        if (hasTitle && !hasBody && !hasSubtitle) return "节标题/分隔页";
        if (hasTitle || hasBody) return "内容页";
        return "其他";
    }

    /// <summary>
    /// Prints one slide's text shapes and pictures with the indexes that ReplaceText and
    /// ReplaceImage expect.
    /// </summary>
    private static string GetSlide(string path, Dictionary<string, object> args)
    {
        var slideIdx = GetInt(args, "slide_index");

        using var doc = PresentationDocument.Open(path, false);
        var slides = GetOrderedSlideParts(doc.PresentationPart!);
        if (slideIdx < 0 || slideIdx >= slides.Count)
            return $"slide_index {slideIdx} 超出范围 (0-{slides.Count - 1})";

        var sld = slides[slideIdx].Slide;
        var st = sld?.CommonSlideData?.ShapeTree;
        if (st == null) return "幻灯片无内容";

        var info = new List<string> { $"=== Slide [{slideIdx}] ===\n" };

        // shapeIdx counts only shapes with non-whitespace text, so S0 is the first text-bearing
        // shape, not the first shape in the tree.
        int shapeIdx = 0;
        foreach (var shape in st.Elements<Shape>())
        {
            var text = shape.TextBody?.InnerText ?? "";
            if (string.IsNullOrWhiteSpace(text)) continue;

            var name = shape.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name ?? "";
            var t2d = shape.ShapeProperties?.Transform2D;
            var x = t2d?.Offset?.X ?? 0L;
            var y = t2d?.Offset?.Y ?? 0L;
            var cx = t2d?.Extents?.Cx ?? 0L;
            var cy = t2d?.Extents?.Cy ?? 0L;
            var phType = GetPlaceholderType(shape);
            var tag = phType != null ? $" [{phType}]" : "";
            var preview = text.Length > 100 ? text[..100] + "..." : text;

            // Positions are in centimetres via EmuToCm: an offset of 1080000 EMU prints as 3.0; a
            // missing transform prints zeros.
            info.Add($"[S{shapeIdx}]{tag} \"{name}\" ({EmuToCm(x):F1},{EmuToCm(y):F1} {EmuToCm(cx):F1}x{EmuToCm(cy):F1}cm): {preview}");
            shapeIdx++;
        }

        // IMG indexes count every direct Picture in tree order, the same list ReplaceImage indexes
        // into.
        var picIdx = 0;
        foreach (var pic in st.Elements<Picture>())
        {
            info.Add($"[IMG{picIdx}] \"{pic.NonVisualPictureProperties?.NonVisualDrawingProperties?.Name}\"");
            picIdx++;
        }

        return string.Join("\n", info);
    }

    /// <summary>
    /// Opens the package writable for exactly one edit; the action must save the parts it changes,
    /// and the using block disposes the document when the action returns.
    /// </summary>
    private static string EditInPlace(string path, Func<PresentationDocument, string> action)
    {
        using var doc = PresentationDocument.Open(path, true);
        return action(doc);
    }

    /// <summary>
    /// Overwrites all text of one shape with a single run of new_text; an empty or missing new_text
    /// clears the shape to an empty run.
    /// </summary>
    private static string ReplaceText(PresentationDocument doc, Dictionary<string, object> args)
    {
        var slideIdx = GetInt(args, "slide_index");
        var shapeIdx = GetInt(args, "shape_index");
        var newText = GetStr(args, "new_text") ?? "";

        var slides = GetOrderedSlideParts(doc.PresentationPart!);
        if (slideIdx < 0 || slideIdx >= slides.Count) return $"slide_index {slideIdx} 超出范围";

        var sld = slides[slideIdx].Slide;
        var st = sld?.CommonSlideData?.ShapeTree;
        if (st == null) return "幻灯片无内容";

        // Same filter as GetSlide, so shape_index here is the S number shown there; a shape whose
        // text was cleared no longer appears in either list.
        var shapes = st.Elements<Shape>().Where(s => !string.IsNullOrWhiteSpace(s.TextBody?.InnerText)).ToList();
        if (shapeIdx < 0 || shapeIdx >= shapes.Count)
            return $"shape_index {shapeIdx} 超出范围 (0-{shapes.Count - 1})";

        // Formatting is always reset to 14pt, colour 000000, whatever the shape had before.
        SetShapeText(shapes[shapeIdx], newText, 14, "000000");
        slides[slideIdx].Slide.Save();

        return $"✅ Slide[{slideIdx}] Shape[{shapeIdx}] 文本已更新";
    }

    /// <summary>
    /// Plain case-sensitive substring replacement across every slide, reporting the number of runs
    /// changed rather than the number of occurrences.
    /// </summary>
    private static string ReplaceTextAll(PresentationDocument doc, Dictionary<string, object> args)
    {
        var find = GetStr(args, "find_text");
        var replace = GetStr(args, "replace_text") ?? "";
        if (string.IsNullOrWhiteSpace(find)) return "请提供 find_text";

        int count = 0;
        // SlideParts is enumerated in package order, which is fine here because every slide is
        // visited and the order does not matter.
        foreach (var sp in doc.PresentationPart.SlideParts)
        {
            foreach (var shape in sp.Slide.CommonSlideData.ShapeTree.Elements<Shape>())
            {
                var tb = shape.TextBody;
                if (tb == null) continue;
                foreach (var para in tb.Elements<DocumentFormat.OpenXml.Drawing.Paragraph>())
                    foreach (var run in para.Elements<DocumentFormat.OpenXml.Drawing.Run>())
                    {
                        var t = run.GetFirstChild<DocumentFormat.OpenXml.Drawing.Text>();
                        // Matching happens inside a single run's first text element, so a phrase
                        // split across runs with different formatting is not found.
                        if (t != null && t.Text.Contains(find))
                        {
                            t.Text = t.Text.Replace(find, replace);
                            count++;
                        }
                    }
            }
            sp.Slide.Save();
        }

        return $"✅ 替换了 {count} 处";
    }

    /// <summary>
    /// Removes the slide from the presentation's slide-id list and then deletes the slide part.
    /// </summary>
    private static string DeleteSlide(PresentationDocument doc, Dictionary<string, object> args)
    {
        var slideIdx = GetInt(args, "slide_index");
        var presPart = doc.PresentationPart!;
        var slideIds = GetOrderedSlideParts(presPart);
        if (slideIdx < 0 || slideIdx >= slideIds.Count)
            return $"slide_index {slideIdx} 超出范围 (0-{slideIds.Count - 1})";

        var slideIdList = presPart.Presentation.SlideIdList!;
        var sp = slideIds[slideIdx];
        // The id entry is matched through the relationship id, which must be read before
        // DeletePart removes that relationship.
        var toRemove = slideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .FirstOrDefault(s => s.RelationshipId == presPart.GetIdOfPart(sp));
        toRemove?.Remove();
        // Deleting the part also drops the presentation's relationship to it, so the id entry has
        // to be removed first or it would point at nothing.
        presPart.DeletePart(sp);
        presPart.Presentation.Save();
        return $"✅ 已删除 Slide[{slideIdx}]";
    }

    /// <summary>
    /// Appends a slide at the end that holds a white full-slide rectangle and, when a title is
    /// given, a 32pt text box; it is linked to the first layout of the first master when one
    /// exists.
    /// </summary>
    private static string AddSlide(PresentationDocument doc, Dictionary<string, object> args)
    {
        var title = GetStr(args, "title") ?? "";
        var presPart = doc.PresentationPart!;
        var newSlidePart = presPart.AddNewPart<DocumentFormat.OpenXml.Packaging.SlidePart>();
        var layoutPart = presPart.SlideMasterParts.FirstOrDefault()?.SlideLayoutParts.FirstOrDefault();
        // Relating the new slide to that layout makes it inherit the layout's formatting.
        if (layoutPart != null) newSlidePart.AddPart(layoutPart);

        var newShapeTree = new ShapeTree(
            new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeProperties(
                new NonVisualDrawingProperties { Id = 1u, Name = "" },
                new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeDrawingProperties(),
                new ApplicationNonVisualDrawingProperties()),
            new DocumentFormat.OpenXml.Presentation.GroupShapeProperties(new DocumentFormat.OpenXml.Drawing.TransformGroup()));
        // Id 1 belongs to the group properties of the shape tree, so the rectangle gets 2 and the
        // optional title box gets 3.
        var shapeId = 1u;
        newShapeTree.Append(MakeRect(++shapeId, 0, 0, SlideW, SlideH, "FFFFFF"));
        if (!string.IsNullOrWhiteSpace(title))
            AddTextBox(newShapeTree, ++shapeId, Cm(3), Cm(2), Cm(26), Cm(1.5), title, 32, "1A1A1A");

        newSlidePart.Slide = new Slide(new CommonSlideData(newShapeTree));
        newSlidePart.Slide.Save();

        var slideIdList = presPart.Presentation.SlideIdList!;
        // The new slide id is one above the largest existing id, with a missing Id counted as 256;
        // existing ids 256 and 257 give 258.
        var maxId = slideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Max(s => s.Id?.Value ?? 256u);
        slideIdList.Append(new DocumentFormat.OpenXml.Presentation.SlideId
        {
            Id = (UInt32Value)(maxId + 1),
            RelationshipId = presPart.GetIdOfPart(newSlidePart),
        });

        presPart.Presentation.Save();
        return "✅ 已追加空白幻灯片";
    }

    /// <summary>
    /// Moves one slide-id entry so that the slide ends up at to_index; slide parts are untouched
    /// and only the list order changes.
    /// </summary>
    private static string ReorderSlide(PresentationDocument doc, Dictionary<string, object> args)
    {
        var from = GetInt(args, "from_index");
        var to = GetInt(args, "to_index");

        var presPart = doc.PresentationPart!;
        var slideIdList = presPart.Presentation.SlideIdList!;
        // The list is captured before removal, so ordered[to] still refers to the original
        // neighbour used as the anchor.
        var ordered = slideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>().ToList();

        if (from < 0 || from >= ordered.Count || to < 0 || to >= ordered.Count)
            return $"索引超出范围 (0-{ordered.Count - 1})";

        var moved = ordered[from];
        moved.Remove();
        // Trace with 5 slides: from 1 to 3 inserts after the original [3], giving 0,2,3,1,4; from
        // 3 to 1 inserts before the original [1], giving 0,3,1,2,4; to 4 appends.
        if (to >= ordered.Count - 1)
            slideIdList.Append(moved);
        else if (to > from)
            ordered[to].InsertAfterSelf(moved);
        else
            ordered[to].InsertBeforeSelf(moved);

        presPart.Presentation.Save();
        return $"✅ Slide[{from}] → 位置[{to}]";
    }

    /// <summary>
    /// Swaps the bitmap behind one picture by giving its blip a new image relationship; the
    /// picture's position, size and cropping stay as they were.
    /// </summary>
    private static string ReplaceImage(PresentationDocument doc, Dictionary<string, object> args)
    {
        var slideIdx = GetInt(args, "slide_index");
        var picIdx = GetInt(args, "image_index");
        var newImgPath = GetStr(args, "new_image_path");

        if (string.IsNullOrWhiteSpace(newImgPath)) return "请提供 new_image_path";
        var resolvedImg = ResolvePath(newImgPath);
        if (!File.Exists(resolvedImg)) return "图片不存在: " + resolvedImg;

        var slides = GetOrderedSlideParts(doc.PresentationPart!);
        if (slideIdx < 0 || slideIdx >= slides.Count) return "slide_index 超出范围";

        var sld = slides[slideIdx];
        var st = sld.Slide?.CommonSlideData?.ShapeTree;
        if (st == null) return "幻灯片无内容";

        var pics = st.Elements<Picture>().ToList();
        if (picIdx < 0 || picIdx >= pics.Count)
            return $"image_index {picIdx} 超出范围 (0-{pics.Count - 1})";

        // Only the first blip inside the picture is retargeted.
        var blip = pics[picIdx].Descendants<Blip>().FirstOrDefault();
        if (blip?.Embed?.Value == null) return "图片无 Embed 引用";

        string oldRId = blip.Embed.Value!;
        // The old image part is removed from this slide first, and a missing relationship is
        // tolerated.
        if (sld.GetPartById(oldRId) != null) sld.DeletePart(oldRId);

        var ext = Path.GetExtension(resolvedImg).ToLowerInvariant();
        // The image part type comes from the file extension alone; any other extension is stored
        // as PNG.
        DocumentFormat.OpenXml.Packaging.PartTypeInfo imgType = ext switch
        {
            ".png" => DocumentFormat.OpenXml.Packaging.ImagePartType.Png,
            ".jpg" or ".jpeg" => DocumentFormat.OpenXml.Packaging.ImagePartType.Jpeg,
            ".gif" => DocumentFormat.OpenXml.Packaging.ImagePartType.Gif,
            ".bmp" => DocumentFormat.OpenXml.Packaging.ImagePartType.Bmp,
            _ => DocumentFormat.OpenXml.Packaging.ImagePartType.Png,
        };
        var imgPart = DocumentFormat.OpenXml.Packaging.OpenXmlSupportedRelationshipExtensions.AddImagePart(sld, imgType);
        using (var fs = new FileStream(resolvedImg, FileMode.Open, FileAccess.Read))
            imgPart.FeedData(fs);
        // Pointing the embed at the new relationship id is what makes the slide show the new
        // image.
        blip.Embed = sld.GetIdOfPart(imgPart);

        sld.Slide.Save();
        return "✅ 图片已替换";
    }

    /// <summary>
    /// Recolours direct RGB solid fills on every top-level shape of every slide, using three
    /// colours of the resolved theme; text colours are not changed here. A missing theme argument
    /// defaults to the named preset.
    /// </summary>
    private static string ApplyTheme(PresentationDocument doc, Dictionary<string, object> args)
    {
        var themeName = GetStr(args, "theme") ?? "深蓝商务";
        var theme = MarkdownToPptxService.ThemePresets.Resolve(themeName);
        var presPart = doc.PresentationPart!;
        int count = 0;

        foreach (var sp in presPart.SlideParts)
        {
            var st = sp.Slide?.CommonSlideData?.ShapeTree;
            if (st == null) continue;
            foreach (var shape in st.Elements<Shape>())
            {
                // Shapes without a direct fill, or with a scheme colour instead of RGB, are left
                // alone and not counted.
                var sp2 = shape.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>();
                if (sp2?.RgbColorModelHex != null)
                {
                    var oldColor = sp2.RgbColorModelHex.Val!.Value!;
                    // Dark fills become the theme background, listed light fills become the card
                    // background, and everything else becomes the primary colour; for example,
                    // "000000" averages 0 and maps to Background.
                    if (IsDarkColor(oldColor))
                        sp2.RgbColorModelHex.Val = theme.Background;
                    else if (oldColor is "1B2A4A" or "0F2440" or "F5F5F5" or "F0F4F8" or "F0F0F0" or "E8F5E9")
                        sp2.RgbColorModelHex.Val = theme.CardBg;
                    else
                        sp2.RgbColorModelHex.Val = theme.Primary;
                    count++;
                }
            }
            sp.Slide.Save();
        }

        return $"✅ 已应用主题「{themeName}」，更新 {count} 处颜色";
    }

    /// <summary>
    /// Adds a text box with the given centimetre geometry and font size; missing values default to
    /// 4, 5, 24 and 2 cm and 16pt, and the text is coloured 1A1A1A.
    /// </summary>
    private static string AddTextBox(PresentationDocument doc, Dictionary<string, object> args)
    {
        var slideIdx = GetInt(args, "slide_index");
        var text = GetStr(args, "text") ?? "";
        var left = GetDouble(args, "left_cm", 4);
        var top = GetDouble(args, "top_cm", 5);
        var width = GetDouble(args, "width_cm", 24);
        var height = GetDouble(args, "height_cm", 2);
        var fs = GetInt(args, "font_size", 16);

        var slides = GetOrderedSlideParts(doc.PresentationPart!);
        if (slideIdx < 0 || slideIdx >= slides.Count) return $"slide_index {slideIdx} 超出范围";

        var st = slides[slideIdx].Slide?.CommonSlideData?.ShapeTree;
        if (st == null) return "幻灯片无内容";

        uint maxId = 0;
        // The new shape id is one above the largest id among top-level shapes and pictures, so ids
        // 2, 3 and 7 give 8.
        foreach (var s in st.Elements<Shape>()) maxId = Math.Max(maxId, (uint)(s.NonVisualShapeProperties?.NonVisualDrawingProperties?.Id ?? 0));
        foreach (var p in st.Elements<Picture>()) maxId = Math.Max(maxId, (uint)(p.NonVisualPictureProperties?.NonVisualDrawingProperties?.Id ?? 0));

        AddTextBox(st, maxId + 1, Cm(left), Cm(top), Cm(width), Cm(height), text, fs, "1A1A1A");
        slides[slideIdx].Slide.Save();
        return $"✅ 已在 Slide[{slideIdx}] 添加文本框";
    }

    // ── Helpers ──

    private static string GetFirstText(Slide sld)
    {
        // Returns the trimmed text of the first text-bearing shape in tree order, or an empty
        // string; GetStructure uses it as the slide title.
        var st = sld.CommonSlideData?.ShapeTree;
        if (st == null) return "";
        foreach (var s in st.Elements<Shape>())
        {
            var t = s.TextBody?.InnerText;
            if (!string.IsNullOrWhiteSpace(t)) return t.Trim();
        }
        return "";
    }

    /// <summary>
    /// Maps each entry of the slide-id list to its slide part, so indexes follow display order; a
    /// presentation without a list yields an empty list.
    /// </summary>
    private static List<DocumentFormat.OpenXml.Packaging.SlidePart> GetOrderedSlideParts(DocumentFormat.OpenXml.Packaging.PresentationPart presPart)
    {
        return presPart.Presentation.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(s => (DocumentFormat.OpenXml.Packaging.SlidePart)presPart.GetPartById(s.RelationshipId!))
            .ToList() ?? new List<DocumentFormat.OpenXml.Packaging.SlidePart>();
    }

    /// <summary>
    /// Collapses a text body to one paragraph holding one run with the given size and colour; a
    /// shape without a text body is left unchanged.
    /// </summary>
    private static void SetShapeText(Shape shape, string text, int fs, string color)
    {
        var tb = shape.TextBody;
        if (tb == null) return;
        var paras = tb.Elements<DocumentFormat.OpenXml.Drawing.Paragraph>().ToList();
        // The first paragraph is kept so that its paragraph properties (alignment, bullets)
        // survive, and its other children apart from runs stay as they are.
        foreach (var p in paras.Skip(1)) p.Remove();
        var para = paras.FirstOrDefault() ?? tb.AppendChild(new DocumentFormat.OpenXml.Drawing.Paragraph());
        para.RemoveAllChildren<DocumentFormat.OpenXml.Drawing.Run>();
        var rpr = new DocumentFormat.OpenXml.Drawing.RunProperties
        {
            FontSize = fs * 100,
            Language = "zh-CN",
        };
        rpr.Append(new DocumentFormat.OpenXml.Drawing.SolidFill(new DocumentFormat.OpenXml.Drawing.RgbColorModelHex { Val = color }));
        rpr.Append(new DocumentFormat.OpenXml.Drawing.LatinFont { Typeface = "Microsoft YaHei" });
        rpr.Append(new DocumentFormat.OpenXml.Drawing.EastAsianFont { Typeface = "Microsoft YaHei" });
        var newRun = new DocumentFormat.OpenXml.Drawing.Run(rpr, new DocumentFormat.OpenXml.Drawing.Text(text));
        // The new run goes before the end-paragraph run properties, because that element has to
        // stay last in the paragraph.
        var endRpr = para.GetFirstChild<DocumentFormat.OpenXml.Drawing.EndParagraphRunProperties>();
        if (endRpr != null) endRpr.InsertBeforeSelf(newRun);
        else para.Append(newRun);
    }

    /// <summary>
    /// Builds a plain filled rectangle named r plus its id, with an empty paragraph in its text
    /// body.
    /// </summary>
    private static Shape MakeRect(uint id, long x, long y, long w, long h, string color)
    {
        return new Shape(
            new NonVisualShapeProperties(
                new NonVisualDrawingProperties { Id = id, Name = $"r{id}" },
                new NonVisualShapeDrawingProperties(),
                new ApplicationNonVisualDrawingProperties()),
            new ShapeProperties(
                new Transform2D(new Offset { X = x, Y = y }, new Extents { Cx = w, Cy = h }),
                new PresetGeometry(new AdjustValueList()) { Preset = ShapeTypeValues.Rectangle },
                new SolidFill(new RgbColorModelHex { Val = color })),
            new TextBody(new BodyProperties(), new ListStyle(), new DocumentFormat.OpenXml.Drawing.Paragraph()));
    }

    /// <summary>
    /// Builds a top-anchored, square-wrapped text box named t plus its id and appends it to the end
    /// of the tree, so it draws above existing shapes.
    /// </summary>
    private static void AddTextBox(ShapeTree st, uint id, long x, long y, long w, long h, string text, int fs, string color)
    {
        var rpr = new DocumentFormat.OpenXml.Drawing.RunProperties
        {
            FontSize = fs * 100,
            Language = "zh-CN",
        };
        rpr.Append(new DocumentFormat.OpenXml.Drawing.SolidFill(new DocumentFormat.OpenXml.Drawing.RgbColorModelHex { Val = color }));
        rpr.Append(new DocumentFormat.OpenXml.Drawing.LatinFont { Typeface = "Microsoft YaHei" });
        rpr.Append(new DocumentFormat.OpenXml.Drawing.EastAsianFont { Typeface = "Microsoft YaHei" });

        var shape = new Shape(
            new NonVisualShapeProperties(
                new NonVisualDrawingProperties { Id = id, Name = $"t{id}" },
                new NonVisualShapeDrawingProperties(),
                new ApplicationNonVisualDrawingProperties()),
            new ShapeProperties(
                new Transform2D(new Offset { X = x, Y = y }, new Extents { Cx = w, Cy = h }),
                new PresetGeometry(new AdjustValueList()) { Preset = ShapeTypeValues.Rectangle }),
            new TextBody(new BodyProperties { Anchor = DocumentFormat.OpenXml.Drawing.TextAnchoringTypeValues.Top, Wrap = DocumentFormat.OpenXml.Drawing.TextWrappingValues.Square }, new ListStyle()));

        // Font size is stored in hundredths of a point, so the 16 passed in becomes 1600.
        var para = new DocumentFormat.OpenXml.Drawing.Paragraph();
        para.Append(new DocumentFormat.OpenXml.Drawing.Run(rpr, new DocumentFormat.OpenXml.Drawing.Text(text)));
        shape.TextBody.Append(para);
        st.Append(shape);
    }

    /// <summary>
    /// A 6-digit hex colour is dark when its channel average, using integer division, is below 60;
    /// other lengths and unparsable input count as not dark.
    /// </summary>
    private static bool IsDarkColor(string hex)
    {
        if (hex.Length != 6) return false;
        try
        {
            var r = Convert.ToInt32(hex.Substring(0, 2), 16);
            var g = Convert.ToInt32(hex.Substring(2, 2), 16);
            var b = Convert.ToInt32(hex.Substring(4, 2), 16);
            // Example: "333333" averages 51, which is dark, while "404040" averages 64, which is
            // not.
            return (r + g + b) / 3 < 60;
        }
        catch { return false; }
    }

    /// <summary>
    /// Whitespace-only values count as missing, so callers' ?? fallbacks also apply to blank
    /// strings.
    /// </summary>
    private static string? GetStr(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var v) && v != null)
        {
            var s = v.ToString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }

    /// <summary>
    /// Accepts a JSON number, or any value whose string form parses as an int (a JSON string "3"
    /// yields 3); everything else returns the fallback.
    /// </summary>
    private static int GetInt(Dictionary<string, object> dict, string key, int fallback = 0)
    {
        if (dict.TryGetValue(key, out var v) && v != null)
        {
            // Only JsonElement numbers take this path; boxed values from a plain dictionary are
            // parsed through ToString.
            if (v is JsonElement je && je.ValueKind == JsonValueKind.Number) return je.GetInt32();
            if (int.TryParse(v.ToString(), out var n)) return n;
        }
        return fallback;
    }

    /// <summary>
    /// Same rules as GetInt, but for doubles; the parse uses the current culture.
    /// </summary>
    private static double GetDouble(Dictionary<string, object> dict, string key, double fallback = 0)
    {
        if (dict.TryGetValue(key, out var v) && v != null)
        {
            if (v is JsonElement je && je.ValueKind == JsonValueKind.Number) return je.GetDouble();
            if (double.TryParse(v.ToString(), out var n)) return n;
        }
        return fallback;
    }

    /// <summary>
    /// Uses 360000 EMU per centimetre; 720000 EMU gives 2.0 cm.
    /// </summary>
    private static double EmuToCm(long emu) => emu / 360000.0;
    /// <summary>
    /// Inverse of EmuToCm, truncated toward zero: Cm(1.5) is 540000.
    /// </summary>
    private static long Cm(double cm) => (long)(cm * 360000);

    /// <summary>
    /// A rooted path is used as given; a relative path is resolved under the workspace directory,
    /// inside the active project's folder when one is set.
    /// </summary>
    private static string ResolvePptxPath(string path)
    {
        // A path that PathSecurity flags returns an empty string, which callers treat as not found
        // or invalid.
        if (PathSecurity.HasTraversal(path)) return "";
        if (Path.IsPathRooted(path)) return path;
        var wsDir = WorkspaceService.GetWorkspaceDir();
        var proj = WorkspaceService.ActiveProjectName;
        if (string.IsNullOrWhiteSpace(proj))
            return Path.GetFullPath(Path.Combine(wsDir, path));
        return Path.GetFullPath(Path.Combine(wsDir, proj, path));
    }

    /// <summary>
    /// Like ResolvePptxPath, but relative image paths resolve against the current working directory
    /// rather than the workspace.
    /// </summary>
    private static string ResolvePath(string path)
    {
        if (PathSecurity.HasTraversal(path)) return "";
        if (Path.IsPathRooted(path)) return path;
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    // ── make_template：将现有 PPTX 转为可填充模板 ──

    private static string MakeTemplate(string path, Dictionary<string, object>? args)
    {
        // Writes the annotated copy next to the source as name_template.pptx unless outputPath is
        // given, which is resolved like the input path.
        var dir = Path.GetDirectoryName(path) ?? ".";
        var nameNoExt = Path.GetFileNameWithoutExtension(path);
        var outputPath = GetStr(args, "outputPath");
        // GetStr treats a blank outputPath as missing, so this default branch also covers empty
        // strings.
        if (string.IsNullOrWhiteSpace(outputPath))
            outputPath = Path.Combine(dir, nameNoExt + "_template.pptx");
        else
        {
            outputPath = ResolvePptxPath(outputPath);
            if (string.IsNullOrWhiteSpace(outputPath))
                return "outputPath 无效";
        }

        int tagged = AutoMakeTemplate(path, outputPath);
        return $"模板标注完成: {outputPath}\n共标注 {tagged} 个占位符";
    }

    /// <summary>
    /// Copies the file to outputPath, overwriting any existing file, and tags only the copy, slide
    /// by slide: one title, at most one subtitle and one body among the text shapes, plus smaller
    /// pictures. Returns the number of placeholders it added.
    /// </summary>
    public static int AutoMakeTemplate(string inputPath, string outputPath)
    {
        // Because the copy replaces the target, an outputPath equal to the input path means the
        // input itself is edited.
        File.Copy(inputPath, outputPath, overwrite: true);
        int tagged = 0;

        using var doc = PresentationDocument.Open(outputPath, true);
        var slides = doc.PresentationPart!.SlideParts.ToList();
        foreach (var sp in slides)
        {
            var st = sp.Slide?.CommonSlideData?.ShapeTree;
            if (st == null) continue;

            var textShapes = new List<(Shape Shape, long X, long Y, long Cx, long Cy, int FontSize, long Area)>();
            foreach (var shape in st.Elements<Shape>())
            {
                // Only shapes whose runs contain non-whitespace text are candidates; text that
                // exists only in fields or empty paragraphs does not count.
                if (!PptxHasShapeText(shape)) continue;

                var t2d = shape.ShapeProperties?.Transform2D;
                var x = (long)(t2d?.Offset?.X ?? 0);
                var y = (long)(t2d?.Offset?.Y ?? 0);
                var cx = (long)(t2d?.Extents?.Cx ?? 0);
                var cy = (long)(t2d?.Extents?.Cy ?? 0L);
                var area = cx * cy;

                // A shape's size is the largest explicit run size in hundredths of a point; with
                // none given, the size is estimated from the box height.
                var maxFontSize = shape.TextBody?.Descendants<DocumentFormat.OpenXml.Drawing.RunProperties>()
                    .Select(rPr => rPr.FontSize?.Value ?? 0).DefaultIfEmpty(0).Max() ?? 0;
                var fontSize = maxFontSize > 0 ? maxFontSize : EstimateFontSize(cy);

                textShapes.Add((shape, x, y, cx, cy, fontSize, area));
            }

            if (textShapes.Count == 0) continue;

            // Ties in size keep tree order, because OrderByDescending is a stable sort.
            var sorted = textShapes.OrderByDescending(t => t.FontSize).ToList();
            var byArea = textShapes.OrderByDescending(t => t.Area).ToList();
            // Title choice falls back in three steps: a large font high on the slide, then any
            // font of at least 2000, then the largest font overall, so every slide with text gets
            // a title candidate.
            var titleCandidate = sorted.Where(t => t.FontSize >= 2400 && t.Y < 500 * 9144).FirstOrDefault();
            if (titleCandidate.Shape == null)
                titleCandidate = sorted.Where(t => t.FontSize >= 2000).FirstOrDefault();
            if (titleCandidate.Shape == null)
                titleCandidate = sorted.First();

            // Subtitle is the largest-font shape below the title's top edge that is at least 1600
            // and strictly smaller than the title; for example, a title of 3600 and a shape of
            // 2000 lower down qualify.
            var subtitleCandidate = sorted.Where(t => !t.Equals(titleCandidate) && t.Y > titleCandidate.Y && t.FontSize >= 1600 && t.FontSize < titleCandidate.FontSize).FirstOrDefault();

            const long minBodyArea = 457200L * 9144000L;
            // Body is the largest-area remaining shape above the minimum area; Equals compares
            // whole tuples, and default marks that no subtitle was found.
            var bodyCandidate = byArea.Where(t => !t.Equals(titleCandidate) && (subtitleCandidate.Equals(default) || !t.Equals(subtitleCandidate)) && t.Area >= minBodyArea).FirstOrDefault();

            // Titles of 3200 or more are tagged as centred titles, as on cover slides.
            var titleType = titleCandidate.FontSize >= 3200 ? "CenteredTitle" : "Title";
            if (AnnotateShapePlaceholder(titleCandidate.Shape, titleType))
                tagged++;

            if (subtitleCandidate.Shape != null && AnnotateShapePlaceholder(subtitleCandidate.Shape, "SubTitle"))
                tagged++;

            if (bodyCandidate.Shape != null && AnnotateShapePlaceholder(bodyCandidate.Shape, "Body"))
                tagged++;

            foreach (var pic in st.Elements<Picture>())
            {
                var cx = pic.ShapeProperties?.Transform2D?.Extents?.Cx ?? 0;
                var cy = pic.ShapeProperties?.Transform2D?.Extents?.Cy ?? 0;
                // Pictures larger than both thresholds are skipped, and every other picture is
                // tagged as a picture placeholder.
                if (cx > 10363200L && cy > 5829300L) continue;
                if (AnnotatePicturePlaceholder(pic))
                    tagged++;
            }
        }

        doc.PresentationPart.Presentation.Save();
        return tagged;
    }

    /// <summary>
    /// Adds a typed placeholder to a shape, returning false when the shape lacks non-visual
    /// properties or already has a placeholder, so existing placeholders are never retyped or
    /// counted.
    /// </summary>
    private static bool AnnotateShapePlaceholder(Shape shape, string placeholderType)
    {
        try
        {
            var nvPr = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties;
            if (nvPr == null) return false;
            if (nvPr.GetFirstChild<PlaceholderShape>() != null) return false;

            // An unrecognised type string falls back to Title.
            var ps = new PlaceholderShape
            {
                Type = placeholderType == "Title" ? PlaceholderValues.Title
                    : placeholderType == "SubTitle" ? PlaceholderValues.SubTitle
                    : placeholderType == "Body" ? PlaceholderValues.Body
                    : placeholderType == "CenteredTitle" ? PlaceholderValues.CenteredTitle
                    : PlaceholderValues.Title,
            };
            nvPr.Append(ps);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Same rules as AnnotateShapePlaceholder, for pictures, always using the Picture type.
    /// </summary>
    private static bool AnnotatePicturePlaceholder(Picture pic)
    {
        try
        {
            var nvPr = pic.NonVisualPictureProperties?.ApplicationNonVisualDrawingProperties;
            if (nvPr == null) return false;
            if (nvPr.GetFirstChild<PlaceholderShape>() != null) return false;

            var ps = new PlaceholderShape { Type = PlaceholderValues.Picture };
            nvPr.Append(ps);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Estimates a font size, in hundredths of a point, from the box height: 457200 EMU / 12700 =
    /// 36, / 1.5 = 24, × 100 = 2400.
    /// </summary>
    private static int EstimateFontSize(long shapeHeightEmu)
    {
        return (int)(shapeHeightEmu / 12700.0 / 1.5 * 100);
    }

    /// <summary>
    /// True when any run of any paragraph has non-whitespace text; used as the filter for template
    /// candidates.
    /// </summary>
    private static bool PptxHasShapeText(Shape shape)
    {
        var txBody = shape.TextBody;
        if (txBody == null) return false;
        foreach (var para in txBody.Elements<DocumentFormat.OpenXml.Drawing.Paragraph>())
            foreach (var run in para.Elements<DocumentFormat.OpenXml.Drawing.Run>())
                if (!string.IsNullOrWhiteSpace(run.InnerText))
                    return true;
        return false;
    }
}
