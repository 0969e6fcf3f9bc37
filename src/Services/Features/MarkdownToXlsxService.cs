/*
 * Converts the Markdown pipe tables in one file into an .xlsx workbook built with the Open XML SDK
 * and styled by a theme. ExecuteAsync reads the parameters, resolves paths against the workspace
 * and checks that the text holds a table, then runs GenerateXlsx on a worker thread. GenerateXlsx
 * gets its sheet list from ParseSheets, where each "## " heading opens a new worksheet and "### "
 * headings are collected as titles. It writes rows through CreateCell, and every cell's text goes
 * into one string table through AddSharedString. The style indexes CreateCell picks must match the
 * cell-format order that BuildStylesheet builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// Markdown 表格 → Excel (.xlsx) 生成服务
    /// 支持 5 款主题
    /// </summary>
    public class MarkdownToXlsxService : IFeatureService
    {
        public string FeatureId => "markdown_to_xlsx";

        /// <summary>
        /// Accepts either one Dictionary argument with named keys or positional strings (input
        /// path, then output path), and only the dictionary form can set theme and sheetMode. It
        /// returns Fail when the input is missing or absent and Ok with skipped = true when no
        /// table is found. Otherwise it returns Ok with the written path and its byte size. Any
        /// exception is logged and turned into Fail.
        /// </summary>
        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                // ── 参数解析 ──
                string? inputPath = null;
                string? outputPath = null;
                string? themeStr = null;

                if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
                {
                    // Keys are tried in order, and GetStr turns blank values into null, so an
                    // empty "inputPath" falls through to "filepath" and then to "markdown".
                    inputPath = GetStr(dict, "inputPath") ?? GetStr(dict, "filepath") ?? GetStr(dict, "markdown");
                    outputPath = GetStr(dict, "outputPath") ?? GetStr(dict, "output");
                    themeStr = GetStr(dict, "theme");
                }
                else
                {
                    // A null positional element yields null here and then fails the check below.
                    inputPath = parameters.Length > 0 ? parameters[0]?.ToString() : null;
                    outputPath = parameters.Length > 1 ? parameters[1]?.ToString() : null;
                }

                if (string.IsNullOrWhiteSpace(inputPath))
                    return ServiceResult.Fail("请提供 inputPath（.md 文件路径）");

                // ResolvePath gives "" for a path with traversal, File.Exists rejects that, so
                // such input ends as "source file not found".
                string resolvedInput = ResolvePath(inputPath);
                if (!File.Exists(resolvedInput))
                    return ServiceResult.Fail($"源文件不存在: {resolvedInput}");

                string mdContent = await File.ReadAllTextAsync(resolvedInput, System.Text.Encoding.UTF8);

                // A file without a header row followed by a separator row counts as success with
                // skipped = true and fileSize 0, and no workbook is created.
                if (!HasMarkdownTable(mdContent))
                    return ServiceResult.Ok($"源文件没有 Markdown 表格，未生成 Excel（如需表格请先在 Markdown 中加入 | 表头 | 和 |---| 分隔行）", new
                    {
                        outputPath = (string?)null,
                        fileSize = 0,
                        skipped = true
                    });

                // 输出路径
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    // The default output sits beside the source with the same base name, e.g.
                    // notes/report.md becomes notes/report.xlsx.
                    string dir = Path.GetDirectoryName(resolvedInput) ?? ".";
                    string name = Path.GetFileNameWithoutExtension(resolvedInput);
                    outputPath = Path.Combine(dir, name + ".xlsx");
                }
                // The output goes through the same workspace resolution as the input, so a
                // relative name lands under the workspace or the active project.
                outputPath = ResolvePath(outputPath);

                // 解析主题
                var theme = XlsxThemePresets.Resolve(themeStr);

                // sheetMode 支持
                string sheetMode = "auto";
                // Only "single" changes parsing; any other value, including the default "auto",
                // splits sheets on "## " headings.
                if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict2)
                {
                    sheetMode = GetStr(dict2, "sheetMode") ?? "auto";
                }

                // ── 执行生成 ──
                await Task.Run(() => GenerateXlsx(outputPath, mdContent, theme, sheetMode));

                var fi = new FileInfo(outputPath);
                return ServiceResult.Ok($"Excel 生成完成: {outputPath}", new
                {
                    outputPath,
                    fileSize = fi.Length
                });
            }
            catch (Exception ex)
            {
                LoggerService.LogError("[MarkdownToXlsx]", ex);
                return ServiceResult.Fail($"Excel 生成失败: {ex.Message}", ex);
            }
        }

        // ═══════════════════════════════════════════════════════
        // 检测是否有 Markdown 表格
        // ═══════════════════════════════════════════════════════
        private static bool HasMarkdownTable(string md)
        {
            // Line endings are normalized and each line is trimmed, so indented tables and CRLF
            // files are detected.
            string[] lines = md.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length - 1; i++)
            {
                string c = lines[i].Trim();
                string n = lines[i + 1].Trim();
                // A header line must start and end with '|', and the next line may hold only
                // pipes, dashes, colons and spaces and must contain at least one '|'. For example,
                // "| a | b |" followed by "|---|:-:|" matches, while a lone pipe row does not.
                if (c.StartsWith("|") && c.EndsWith("|") &&
                    n.Contains("|") && Regex.IsMatch(n, @"^\|?[\s:\-|]+\|?$"))
                    return true;
            }
            return false;
        }

        // ═══════════════════════════════════════════════════════
        // 1. 核心生成逻辑
        // ═══════════════════════════════════════════════════════
        private static void GenerateXlsx(string outputPath, string md, XlsxThemeConfig theme, string sheetMode)
        {
            // Creates missing parent folders; GetDirectoryName returns null only for a root path.
            string? dir = Path.GetDirectoryName(outputPath);
            if (dir != null) Directory.CreateDirectory(dir);

            // ParseSheets always returns at least one entry, so the workbook gets at least one
            // worksheet.
            var sheets = ParseSheets(md, sheetMode);

            using var doc = SpreadsheetDocument.Create(outputPath, SpreadsheetDocumentType.Workbook);

            var workbookPart = doc.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            // 样式表
            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = BuildStylesheet(theme);
            stylesPart.Stylesheet.Save();

            // 共享字符串表
            var sstPart = workbookPart.AddNewPart<SharedStringTablePart>();
            // The table starts empty and CreateCell fills it while every sheet is written.
            var sst = new SharedStringTable();
            sstPart.SharedStringTable = sst;

            // 工作表集合
            var sheetsElement = workbookPart.Workbook.AppendChild(new Sheets());
            // The set ignores case, so headings "Data" and "data" count as the same name and the
            // second one gets a suffix.
            var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (sheetName, tables, headings) in sheets)
            {
                var wsPart = workbookPart.AddNewPart<WorksheetPart>();
                var sheetData = new SheetData();
                // A 1-based row counter shared by the titles and the tables of one sheet.
                int rowNum = 0;

                // 写入章节标题
                foreach (var h in headings)
                {
                    rowNum++;
                    var row = new Row { RowIndex = (uint)rowNum };
                    row.Append(CreateCell("A", rowNum, h, theme, sst, isHeader: false, isBold: true, isAltRow: false, fs: theme.HeaderFontSize + 2));
                    sheetData.Append(row);
                    rowNum++; // 空行
                }

                // 写入表格
                foreach (var table in tables)
                {
                    if (table.Count == 0) continue;

                    // 表头行
                    rowNum++;
                    var headerRow = new Row { RowIndex = (uint)rowNum, CustomFormat = true };
                    for (int c = 0; c < table[0].Length; c++)
                    {
                        headerRow.Append(CreateCell(ColName(c), rowNum, table[0][c], theme, sst, isHeader: true, isBold: false, isAltRow: false));
                    }
                    sheetData.Append(headerRow);

                    // 数据行
                    for (int r = 1; r < table.Count; r++)
                    {
                        rowNum++;
                        var dataRow = new Row { RowIndex = (uint)rowNum, CustomFormat = true };
                        // Each row writes only as many cells as it has, so ragged rows leave their
                        // trailing cells empty.
                        for (int c = 0; c < table[r].Length; c++)
                        {
                            // r starts at 1, so the first data row gets the alternate fill and the
                            // styles run 3, 0, 3, 0 down the table.
                            dataRow.Append(CreateCell(ColName(c), rowNum, table[r][c], theme, sst, isHeader: false, isBold: false, isAltRow: r % 2 == 1));
                        }
                        sheetData.Append(dataRow);
                    }
                    // One blank row separates tables: a 3-row table starting at row 1 ends at row
                    // 3, so the next header lands at row 5.
                    rowNum++; // 表格后空行
                }

                var ws = new Worksheet(sheetData);

                // 列宽
                int maxCol = tables.SelectMany(t => t).Select(r => r?.Length ?? 0).DefaultIfEmpty(0).Max();
                if (maxCol > 0)
                {
                    var cols = new Columns();
                    for (int c = 0; c < maxCol; c++)
                    {
                        cols.Append(new Column { Min = (uint)(c + 1), Max = (uint)(c + 1), Width = 18, BestFit = true });
                    }
                    // Columns must come before SheetData inside a worksheet, so it is inserted at
                    // position 0 rather than appended.
                    ws.InsertAt(cols, 0);
                }

                wsPart.Worksheet = ws;
                wsPart.Worksheet.Save();

                // Sheet ids run 1, 2, 3 in the order sheets are appended.
                int sheetId = sheetsElement.Elements<Sheet>().Count() + 1;
                string baseSheetName = SanitizeSheetName(sheetName);
                string uniqueSheetName = baseSheetName;
                // Add returns false on a duplicate, so the loop tries " (2)", " (3)" and so on
                // until the name is unique. A suffix that would push the name past the
                // 31-character limit cuts the base first, so a 30-character base with " (2)" keeps
                // 27 characters.
                for (int n = 2; !usedSheetNames.Add(uniqueSheetName); n++)
                {
                    string suffix = $" ({n})";
                    uniqueSheetName = (baseSheetName.Length + suffix.Length > 31 ? baseSheetName[..(31 - suffix.Length)] : baseSheetName) + suffix;
                }
                sheetsElement.Append(new Sheet
                {
                    Name = uniqueSheetName,
                    SheetId = (uint)sheetId,
                    Id = workbookPart.GetIdOfPart(wsPart)
                });
            }

            // Saved last so the strings added while writing every sheet are kept; disposing the
            // document then writes the package out.
            sst.Save();
            workbookPart.Workbook.Save();
            // Document auto-save via using statement
        }

        // ═══════════════════════════════════════════════════════
        // 2. Markdown 解析
        // ═══════════════════════════════════════════════════════
        private static List<(string Name, List<List<string[]>> Tables, List<string> Headings)> ParseSheets(string md, string sheetMode)
        {
            // Walks the lines once and collects tables and "### " titles into the current sheet. A
            // "## " heading closes that sheet and starts a new one named by the heading text. The
            // final sheet is always added, even when empty.
            var sheets = new List<(string Name, List<List<string[]>> Tables, List<string> Headings)>();
            // Splits on '\n' only; each line's trailing '\r' is removed below.
            string[] lines = md.Split('\n');

            string currentSheet = "Sheet1";
            var currentTables = new List<List<string[]>>();
            var currentHeadings = new List<string>();
            List<string[]>? currentTable = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');

                // 跳过 YAML front matter
                if (i == 0 && line.Trim() == "---")
                {
                    while (i < lines.Length && lines[i].TrimEnd('\r').Trim() != "---") i++;
                    i++;
                    if (i >= lines.Length)
                        continue;
                    line = lines[i].TrimEnd('\r');
                }

                // ## 标题 → 新 Sheet
                if (line.StartsWith("## ") && sheetMode != "single")
                {
                    if (currentTable != null)
                    {
                        currentTables.Add(currentTable);
                        currentTable = null;
                    }
                    // A sheet with neither tables nor titles is dropped, so text before the first
                    // "## " heading leaves no empty "Sheet1" behind.
                    if (currentTables.Count > 0 || currentHeadings.Count > 0)
                    {
                        sheets.Add((currentSheet, currentTables, currentHeadings));
                        currentTables = new List<List<string[]>>();
                        currentHeadings = new List<string>();
                    }
                    // The raw heading text becomes the next sheet name; SanitizeSheetName and the
                    // suffix loop in GenerateXlsx clean it later.
                    currentSheet = line[3..].Trim();
                    continue;
                }

                // ### 标题
                if (line.StartsWith("### "))
                {
                    // A "### " title ends the table in progress, so the tables before and after it
                    // stay separate.
                    if (currentTable != null)
                    {
                        currentTables.Add(currentTable);
                        currentTable = null;
                    }
                    currentHeadings.Add(line[4..].Trim());
                    continue;
                }

                // 表格行
                if (line.StartsWith("|") && line.EndsWith("|") && line.Length > 2)
                {
                    // Separator rows such as "|---|:---:|" become an empty string once pipes,
                    // dashes, colons and spaces are removed, so they are skipped.
                    if (line.Replace("|", "").Replace("-", "").Replace(":", "").Replace(" ", "").Length == 0)
                        continue; // 分隔行

                    currentTable ??= new List<string[]>();
                    // Outer pipes are trimmed before splitting, so "| a | b |" gives the cells "a"
                    // and "b".
                    string[] cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    currentTable.Add(cells);
                }
                else if (currentTable != null && !string.IsNullOrWhiteSpace(line) && !line.StartsWith("|"))
                {
                    // Any line that is neither blank nor a table row ends the current table. Blank
                    // lines do not, so two tables separated only by empty lines join into one.
                    currentTables.Add(currentTable);
                    currentTable = null;
                }
            }

            // Keeps a table that runs to the end of the file.
            if (currentTable != null)
                currentTables.Add(currentTable);

            sheets.Add((currentSheet, currentTables, currentHeadings));
            return sheets;
        }

        // ═══════════════════════════════════════════════════════
        // 3. 创建单元格
        // ═══════════════════════════════════════════════════════
        private static Cell CreateCell(string col, int row, string rawValue,
            XlsxThemeConfig theme, SharedStringTable sst,
            bool isHeader = false, bool isBold = false, bool isAltRow = false, int? fs = null)
        {
            // col is a letter name from ColName and row is 1-based, so "B" and 3 give "B3".
            string cellRef = col + row;
            var cell = new Cell { CellReference = cellRef };

            // Inline Markdown is removed first, so "**42**" is stored as the number 42.
            string val = StripMarkdownInline(rawValue);

            // Values starting with "=" become formulas. Text that double.TryParse accepts under
            // the current culture becomes a numeric cell, and everything else goes into the shared
            // string table.
            if (val.StartsWith("="))
            {
                // Wraps an unquoted sheet name before "!" in single quotes, e.g. "=SUM(Data!A1)"
                // becomes "SUM('Data'!A1)": the f element holds the formula without its "=". The
                // cached value is 0 until the workbook is recalculated.
                string fixedFormula = Regex.Replace(val, @"([=\s,(])([^'=+\-*/&^%<>!:\s,()]+?)!", "$1'$2'!");
                cell.CellFormula = new CellFormula(fixedFormula.Substring(1));
                cell.DataType = CellValues.Number;
                cell.CellValue = new CellValue("0");
            }
            else if (double.TryParse(val, out double num))
            {
                cell.CellValue = new CellValue(num);
                cell.DataType = CellValues.Number;
            }
            else
            {
                // The cell holds only the item's index in the shared string table.
                int sstIdx = AddSharedString(sst, val);
                cell.CellValue = new CellValue(sstIdx.ToString());
                cell.DataType = CellValues.SharedString;
            }

            // The indexes follow the CellFormats order in BuildStylesheet. Header wins over bold
            // and bold over alternate, so isHeader together with isBold gives 1.
            uint styleIdx = isHeader ? 1u : (isBold ? 2u : (isAltRow ? 3u : 0u));
            cell.StyleIndex = styleIdx;

            return cell;
        }

        // ═══════════════════════════════════════════════════════
        // 4. 共享字符串
        // ═══════════════════════════════════════════════════════
        private static int AddSharedString(SharedStringTable sst, string text)
        {
            // A linear scan: a repeated string reuses its first index, and a new one is appended,
            // so its index is the old count. With 2 items, for example, a new text gets index 2.
            var items = sst.Elements<SharedStringItem>().ToList();
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Text?.Text == text)
                    return i;
            }
            sst.Append(new SharedStringItem(new Text(text)));
            return items.Count;
        }

        // ═══════════════════════════════════════════════════════
        // 5. 样式表构建（按主题）
        // ═══════════════════════════════════════════════════════
        private static Stylesheet BuildStylesheet(XlsxThemeConfig theme)
        {
            // 字体
            var fonts = new Fonts(
                new Font(),
                CreateFont(theme.TitleFont, theme.HeaderFontSize, true, theme.HeaderText),
                CreateFont(theme.TitleFont, theme.HeaderFontSize + 2, true, "000000"),
                CreateFont(theme.BodyFont, theme.BodyFontSize, false, "000000")
            );

            // 填充
            var fills = new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                CreateFill(theme.HeaderBg),
                CreateFill(theme.AltRowBg),
                CreateFill("FFFFFF")
            );

            // 边框
            var borders = new Borders(
                new Border(),
                new Border(
                    new LeftBorder(new Color { Rgb = HexBinaryValue.FromString(theme.BorderColor) }) { Style = BorderStyleValues.Thin },
                    new RightBorder(new Color { Rgb = HexBinaryValue.FromString(theme.BorderColor) }) { Style = BorderStyleValues.Thin },
                    new TopBorder(new Color { Rgb = HexBinaryValue.FromString(theme.BorderColor) }) { Style = BorderStyleValues.Thin },
                    new BottomBorder(new Color { Rgb = HexBinaryValue.FromString(theme.BorderColor) }) { Style = BorderStyleValues.Thin }
                )
            );

            // CellFormats: 0=普通, 1=表头, 2=标题, 3=交替
            var cellFormats = new CellFormats(
                new CellFormat { FontId = 3, FillId = 4, BorderId = 1, ApplyFont = true },
                new CellFormat { FontId = 1, FillId = 2, BorderId = 1, ApplyFont = true },
                new CellFormat { FontId = 2, FillId = 4, BorderId = 1, ApplyFont = true },
                new CellFormat { FontId = 3, FillId = 3, BorderId = 1, ApplyFont = true }
            );

            // Font 1 is the bold header font in HeaderText, font 2 the bold title font two points
            // larger in black, and font 3 the body font. Fills 0 and 1 are the two entries
            // SpreadsheetML reserves, then fill 2 is the header background, 3 the alternate row
            // and 4 white. Border 1 is thin on all four sides in BorderColor, and all four cell
            // formats use it.
            return new Stylesheet(fonts, fills, borders, cellFormats);
        }

        private static Fill CreateFill(string hex)
        {
            // A solid pattern carries the color in its foreground; hex is six digits without '#',
            // as in XlsxThemeConfig.
            return new Fill(new PatternFill(new ForegroundColor { Rgb = HexBinaryValue.FromString(hex) })
            { PatternType = PatternValues.Solid, BackgroundColor = new BackgroundColor { Indexed = 64 } });
        }

        private static Font CreateFont(string name, int size, bool bold, string color)
        {
            // Bold is always written with Val set, so false explicitly turns bold off.
            return new Font(
                new Bold { Val = bold },
                new FontSize { Val = size },
                new Color { Rgb = HexBinaryValue.FromString(color) },
                new FontName { Val = name }
            );
        }

        // ═══════════════════════════════════════════════════════
        // 6. Markdown 内联格式剥离
        // ═══════════════════════════════════════════════════════
        private static string StripMarkdownInline(string s)
        {
            // Double markers are removed before single ones so "**x**" is not read as two italics.
            // The patterns are non-greedy, so "**a** and **b**" gives "a and b".
            s = Regex.Replace(s, @"\*\*(.+?)\*\*", "$1");
            s = Regex.Replace(s, @"\*(.+?)\*", "$1");
            s = Regex.Replace(s, @"__(.+?)__", "$1");
            s = Regex.Replace(s, @"~~(.+?)~~", "$1");
            s = Regex.Replace(s, @"`(.+?)`", "$1");
            return s.Trim();
        }

        // ═══════════════════════════════════════════════════════
        // 7. 工具方法
        // ═══════════════════════════════════════════════════════
        private static string ColName(int idx)
        {
            // Turns a 0-based index into letters in bijective base 26: 0 gives "A" and 25 gives
            // "Z". For 27, 27 % 26 = 1 gives 'B', then idx = 27 / 26 - 1 = 0 gives 'A', so the
            // result is "AB".
            string result = "";
            while (idx >= 0)
            {
                result = (char)('A' + idx % 26) + result;
                idx = idx / 26 - 1;
            }
            return result;
        }

        private static string SanitizeSheetName(string name)
        {
            // Removes the characters not allowed in sheet names and cuts the name to 31
            // characters. It falls back to "Sheet1" when only whitespace remains.
            char[] invalid = { '\\', '/', '*', '?', ':', '[', ']' };
            name = new string(name.Where(c => !invalid.Contains(c)).ToArray());
            return name.Length > 31 ? name[..31] : (string.IsNullOrWhiteSpace(name) ? "Sheet1" : name);
        }

        private static string ResolvePath(string path)
        {
            // A path that PathSecurity.HasTraversal flags resolves to "", and the caller's
            // existence check rejects that.
            if (PathSecurity.HasTraversal(path))
                return "";
            if (Path.IsPathRooted(path)) return path;
            // Relative paths go under the workspace folder, inside the active project's folder
            // when one is set, so "data/t.md" with project P becomes workspace/P/data/t.md.
            string wsDir = WorkspaceService.GetWorkspaceDir();
            string project = WorkspaceService.ActiveProjectName;
            if (string.IsNullOrWhiteSpace(project))
                return Path.GetFullPath(Path.Combine(wsDir, path));
            return Path.GetFullPath(Path.Combine(wsDir, project, path));
        }

        private static string? GetStr(Dictionary<string, object>? dict, string key)
        {
            // Missing keys, null values and whitespace-only strings all give null, so callers can
            // chain alternatives with ??.
            if (dict != null && dict.TryGetValue(key, out var val) && val != null)
            {
                string? s = val.ToString();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            return null;
        }

        // ═══════════════════════════════════════════════════════
        // 8. XLSX 主题配置
        // ═══════════════════════════════════════════════════════
        public class XlsxThemeConfig
        {
            /// <summary>
            /// Colors are six-digit hex RGB strings without '#' that are passed to HexBinaryValue;
            /// the default colors equal the first preset's.
            /// </summary>
            public string HeaderBg { get; set; } = "1B2A4A";
            public string HeaderText { get; set; } = "FFFFFF";
            public string AltRowBg { get; set; } = "F0F4F8";
            public string BorderColor { get; set; } = "CCCCCC";
            public string TitleFont { get; set; } = "Microsoft YaHei";
            public string BodyFont { get; set; } = "Microsoft YaHei";
            /// <summary>
            /// Sizes in points; title rows use HeaderFontSize + 2.
            /// </summary>
            public int HeaderFontSize { get; set; } = 12;
            public int BodyFontSize { get; set; } = 11;
        }

        public static class XlsxThemePresets
        {
            /// <summary>
            /// Each access builds a new dictionary, so changing a returned preset does not affect
            /// later calls.
            /// </summary>
            public static Dictionary<string, XlsxThemeConfig> All => new()
            {
                ["深蓝商务"] = new XlsxThemeConfig { HeaderBg = "1B2A4A", HeaderText = "FFFFFF", AltRowBg = "F0F4F8", BorderColor = "CCCCCC" },
                ["浅色学术"] = new XlsxThemeConfig { HeaderBg = "1A5276", HeaderText = "FFFFFF", AltRowBg = "F5F8FC", BorderColor = "D5D8DC" },
                ["科技蓝"]   = new XlsxThemeConfig { HeaderBg = "0F2440", HeaderText = "E0F0FF", AltRowBg = "F0F8FF", BorderColor = "B0C4DE" },
                ["政府汇报"] = new XlsxThemeConfig { HeaderBg = "C41E3A", HeaderText = "FFFFFF", AltRowBg = "FFF5F5", BorderColor = "DDDDDD" },
                ["清新绿"]   = new XlsxThemeConfig { HeaderBg = "2E7D32", HeaderText = "FFFFFF", AltRowBg = "F5FBF5", BorderColor = "C8E6C9" }
            };

            public static XlsxThemeConfig Resolve(string? themeStr)
            {
                // Resolution order: blank input gives the defaults, then an exact preset key after
                // trimming, then JSON for a custom theme.
                if (string.IsNullOrWhiteSpace(themeStr)) return new XlsxThemeConfig();
                if (All.TryGetValue(themeStr.Trim(), out var t)) return t;
                try
                {
                    // System.Text.Json starts from the constructor's defaults, so a JSON object
                    // naming only some properties, such as {"HeaderBg":"2E7D32"}, keeps the rest.
                    // Property names match case-sensitively by default.
                    var parsed = JsonSerializer.Deserialize<XlsxThemeConfig>(themeStr);
                    if (parsed != null) return parsed;
                }
                catch { }
                return new XlsxThemeConfig();
            }
        }
    }
}
