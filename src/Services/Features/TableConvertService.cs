using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Services.Infrastructure;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 表格转换服务：Markdown（或 Tab / 逗号 / 空格分隔）表格 → 带样式的 Word 表格。
/// 样式取 Presets[styleIndex]，或页面经 TableStyleDialog 给出的自定义 TableStyle（参数 "style"）。
/// </summary>
public class TableConvertService : IFeatureService
{
    public string FeatureId => "table_convert";

    /// <summary>
    /// 21 built-in styles (styleIndex 0-20): three-line, black grid, borderless, then nine header
    /// colours, each as a banded full grid and as a banded three-line table.
    /// </summary>
    public static readonly IReadOnlyList<TableStyle> Presets = BuildPresets();

    private static List<TableStyle> BuildPresets()
    {
        var list = new List<TableStyle>
        {
            new() { Name = "三线表", IsThreeLineTable = true, HasInnerHBorder = false, HasInnerVBorder = false, HeaderFgColor = "000000", OuterBorderSize = 12 },
            new() { Name = "黑色网格", HeaderFgColor = "000000" },
            new() { Name = "无框线", HasOuterBorder = false, HasInnerHBorder = false, HasInnerVBorder = false, HeaderFgColor = "000000" },
        };
        var colors = new (string Name, string Header, string Band)[]
        {
            ("蓝", "2A6EBB", "EFF6FF"), ("深蓝", "1E3A5F", "BFDBFE"), ("绿", "059669", "D1FAE5"),
            ("墨绿", "064E3B", "D1FAE5"), ("紫", "6D28D9", "EDE9FE"), ("橙", "EA580C", "FFEDD5"),
            ("红", "DC2626", "FEF2F2"), ("灰", "374151", "F3F4F6"), ("琥珀", "D97706", "FDE68A"),
        };
        foreach (var c in colors)
            list.Add(new TableStyle { Name = $"{c.Name}色网格", HeaderBgColor = c.Header, BorderColor = c.Header, EvenRowBgColor = c.Band });
        foreach (var c in colors)
            list.Add(new TableStyle
            {
                Name = $"{c.Name}色三线", IsThreeLineTable = true, HasInnerHBorder = false, HasInnerVBorder = false,
                HeaderBgColor = c.Header, BorderColor = c.Header, EvenRowBgColor = c.Band, OuterBorderSize = 12,
            });
        return list;
    }

    /// <summary>
    /// Parameters: one dictionary with "markdownTable" (or "markdown"/"content"), "outputPath",
    /// "styleIndex" and an optional TableStyle under "style"; or positional (table, outputPath,
    /// styleIndex).
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string? text;
            string? outputPath;
            int styleIndex = 0;
            TableStyle? style = null;
            if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
            {
                text = GetDictStr(dict, "markdownTable") ?? GetDictStr(dict, "markdown") ?? GetDictStr(dict, "content");
                outputPath = GetDictStr(dict, "outputPath") ?? GetDictStr(dict, "output");
                if (int.TryParse(GetDictStr(dict, "styleIndex"), out var idx)) styleIndex = idx;
                style = dict.TryGetValue("style", out var s) ? s as TableStyle : null;
            }
            else
            {
                text = parameters.Length > 0 ? parameters[0]?.ToString() : null;
                outputPath = parameters.Length > 1 ? parameters[1]?.ToString() : null;
                if (parameters.Length > 2 && int.TryParse(parameters[2]?.ToString(), out var idx)) styleIndex = idx;
            }

            if (string.IsNullOrWhiteSpace(text))
                return ServiceResult.Fail("表格内容不能为空");
            var rows = ParseTable(text);
            if (rows.Count == 0)
                return ServiceResult.Fail("未识别到表格行");

            style ??= Presets[Math.Clamp(styleIndex, 0, Presets.Count - 1)];
            if (string.IsNullOrEmpty(outputPath))
                outputPath = TempFileManager.GetWorkspacePath("table", "docx");
            await Task.Run(() => CreateDocx(outputPath, rows, style));

            return ServiceResult.Ok("表格转换完成", new
            {
                outputPath,
                rows = rows.Count,
                columns = rows[0].Length,
                style = style.Name,
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"转换失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 解析表格文本：含 "|" 按 Markdown 表格（跳过 |---| 分隔行），否则按 Tab、逗号、连续空白依次尝试。
    /// Every row is padded or cut to the first row's column count.
    /// </summary>
    public static List<string[]> ParseTable(string text)
    {
        var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var rows = new List<string[]>();
        bool pipe = lines.Any(l => l.Contains('|'));
        foreach (var line in lines)
        {
            string[] cells;
            if (pipe)
            {
                if (Regex.IsMatch(line, @"^[\|\-:\s]+$")) continue;
                var t = line.Trim('|').Replace("\\|", "\u0002");
                cells = t.Split('|').Select(c => c.Trim().Replace("\u0002", "|")).ToArray();
            }
            else if (line.Contains('\t')) cells = line.Split('\t').Select(c => c.Trim()).ToArray();
            else if (line.Contains(',') || line.Contains('，')) cells = line.Split(',', '，').Select(c => c.Trim()).ToArray();
            else cells = Regex.Split(line, @"\s+");
            rows.Add(cells);
        }
        if (rows.Count == 0) return rows;
        int cols = rows[0].Length;
        return rows.Select(r => r.Length == cols ? r : Enumerable.Range(0, cols).Select(i => i < r.Length ? r[i] : "").ToArray()).ToList();
    }

    /// <summary>写出只含这张表的 .docx：首行为表头，其余按奇偶行着色。</summary>
    public static void CreateDocx(string outputPath, List<string[]> rows, TableStyle style)
    {
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body());
        var body = main.Document.Body!;
        body.AppendChild(BuildTable(rows, style));
        body.AppendChild(new Paragraph());
        main.Document.Save();
    }

    private static BorderType Line<T>(bool on, int size, string color) where T : BorderType, new() =>
        on ? new T { Val = BorderValues.Single, Size = (uint)size, Color = color }
           : new T { Val = BorderValues.None, Size = 0U, Color = "auto" };

    public static Table BuildTable(List<string[]> rows, TableStyle style)
    {
        int cols = rows[0].Length;
        var color = string.IsNullOrEmpty(style.BorderColor) ? "000000" : style.BorderColor;
        bool outer = style.HasOuterBorder;
        var table = new Table(new TableProperties(
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableBorders(
                Line<TopBorder>(outer, style.OuterBorderSize, color),
                Line<LeftBorder>(outer && !style.IsThreeLineTable, style.OuterBorderSize, color),
                Line<BottomBorder>(outer, style.OuterBorderSize, color),
                Line<RightBorder>(outer && !style.IsThreeLineTable, style.OuterBorderSize, color),
                Line<InsideHorizontalBorder>(style.HasInnerHBorder, style.InnerBorderSize, color),
                Line<InsideVerticalBorder>(style.HasInnerVBorder, style.InnerBorderSize, color))));
        var grid = new TableGrid();
        for (int i = 0; i < cols; i++) grid.Append(new GridColumn { Width = (9000 / cols).ToString() });
        table.Append(grid);

        for (int r = 0; r < rows.Count; r++)
        {
            bool header = r == 0 && rows.Count > 1;
            // Body rows count from 1, so the first row under the header is odd.
            bool even = !header && r % 2 == 0;
            var bg = header ? style.HeaderBgColor : even ? style.EvenRowBgColor : style.OddRowBgColor;
            var fg = header ? style.HeaderFgColor : even ? style.EvenRowFgColor : style.OddRowFgColor;
            var row = new TableRow();
            if (header) row.Append(new TableRowProperties(new TableHeader()));
            foreach (var text in rows[r])
            {
                var cellProps = new TableCellProperties(new TableCellWidth { Width = (9000 / cols).ToString(), Type = TableWidthUnitValues.Dxa });
                // The header rule of a three-line table sits under the header cells.
                if (header && style.IsThreeLineTable)
                    cellProps.Append(new TableCellBorders(new BottomBorder { Val = BorderValues.Single, Size = (uint)style.InnerBorderSize, Color = color }));
                if (!string.IsNullOrEmpty(bg))
                    cellProps.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = bg });
                var runProps = new RunProperties();
                if (header && style.HeaderBold) runProps.Append(new Bold());
                // An empty foreground keeps Word's automatic colour; white text needs a fill.
                if (!string.IsNullOrEmpty(fg) && !(fg == "FFFFFF" && string.IsNullOrEmpty(bg)))
                    runProps.Append(new Color { Val = fg });
                row.Append(new TableCell(cellProps, new Paragraph(
                    new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                    new Run(runProps, new Text(text) { Space = SpaceProcessingModeValues.Preserve }))));
            }
            table.Append(row);
        }
        return table;
    }

    private static string? GetDictStr(Dictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var val) || val is null) return null;
        if (val is JsonElement je) return je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString();
        return val.ToString();
    }
}
