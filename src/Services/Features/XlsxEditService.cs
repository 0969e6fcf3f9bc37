/*
 * Reads and edits .xlsx workbooks through the Open XML SDK. ExecuteAsync gathers a file path, an
 * operation name and arguments, resolves the path against the workspace and routes the request to
 * one handler. Read-only operations open the package for reading. Every edit goes through
 * EditInPlace, which opens the package writable and passes it to a handler that saves the parts it
 * changed. SetCell is the shared write path behind SetCells and SetFormula, and it keeps rows and
 * cells in ascending order. Handlers report outcomes as message strings with a ✅ prefix on
 * success, and CsvToSheet checks that prefix after calling AddSheet.
 */
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Excel 电子表格编辑 — OpenXml 直接改 xlsx，精确控制单元格。
/// </summary>
public class XlsxEditService : IFeatureService
{
    public string FeatureId => "xlsx_edit";

    /// <summary>
    /// Text served by list_operations; every key except list_operations matches a case in the
    /// switch in ExecuteAsync, so a new operation needs an entry in both places.
    /// </summary>
    private static readonly Dictionary<string, string> OpDocs = new()
    {
        ["get_structure"] = "列出所有sheet名、行列范围",
        ["get_sheet"] = "读取指定sheet数据：sheet_name, max_rows(默认50)",
        ["set_cell"] = "设置单元格值(文本/数字/公式)：sheet_name, cell(A1), value",
        ["set_cells"] = "批量设置：sheet_name, cells:[{cell,value},...]",
        ["set_formula"] = "设置公式：sheet_name, cell, formula(=SUM(A1:A10))",
        ["set_column_width"] = "设置列宽：sheet_name, column(A或1), width",
        ["add_sheet"] = "新建空白sheet：sheet_name",
        ["delete_sheet"] = "删除sheet：sheet_name",
        ["rename_sheet"] = "重命名sheet：old_name, new_name",
        ["add_row"] = "追加行：sheet_name, values:['A','B']",
        ["csv_to_sheet"] = "CSV文本导入新sheet：sheet_name, csv_content",
        ["find_replace"] = "全局查找替换：find_text, replace_text",
        ["list_operations"] = "列出所有操作",
    };

    /// <summary>
    /// Accepts either one dictionary of named arguments or a positional path and operation; in the
    /// positional form args stays empty, so handlers fall back to their defaults. Every handler
    /// result, including the unknown-operation text, is wrapped in Ok, and any exception is logged
    /// and returned as Fail.
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object?[] parameters)
    {
        try
        {
            string? path;
            string? op;
            var args = new Dictionary<string, object?>();
            if (parameters.Length == 1 && parameters[0] is Dictionary<string, object?> unified)
            {
                path = GetStr(unified, "filepath");
                op = GetStr(unified, "operation");
                args = new Dictionary<string, object?>(unified);
                // params_json holds a JSON object whose entries overwrite keys of the same name;
                // deserializing into object? leaves each value as a JsonElement, which is the form
                // SetCells and AddRow need for their arrays.
                if (unified.TryGetValue("params_json", out var pj) && pj != null)
                {
                    var s = pj.ToString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        var p = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(s); if (p != null) foreach (var kv in p) args[kv.Key] = kv.Value;
                    }
                }
            }
            else
            {
                path = parameters.Length > 0 ? parameters[0]?.ToString() : null;
                op = parameters.Length > 1 ? parameters[1]?.ToString() : null;
            }

            if (string.IsNullOrWhiteSpace(path)) return ServiceResult.Fail("请提供 filepath（.xlsx 文件路径）");
            if (string.IsNullOrWhiteSpace(op)) return ServiceResult.Fail("请提供 operation（调 list_operations 查看）");
            // list_operations is answered before the path is resolved, but the filepath check
            // above still applies to it.
            if (op == "list_operations")
                return ServiceResult.Ok(string.Join("\n", OpDocs.Select(kv => $"- **{kv.Key}**: {kv.Value}")));

            // ResolvePath returns an empty string for a path with traversal, which then fails the
            // existence check below and is reported as a missing file.
            var resolved = ResolvePath(path);
            if (!File.Exists(resolved)) return ServiceResult.Fail("文件不存在: " + resolved);

            var result = op switch
            {
                "get_structure" => GetStructure(resolved),
                "get_sheet" => GetSheet(resolved, args),
                "set_cell" => EditInPlace(resolved, d => SetCell(d, args)),
                "set_cells" => EditInPlace(resolved, d => SetCells(d, args)),
                "set_formula" => EditInPlace(resolved, d => SetFormula(d, args)),
                "set_column_width" => EditInPlace(resolved, d => SetColWidth(d, args)),
                "add_sheet" => EditInPlace(resolved, d => AddSheet(d, args)),
                "delete_sheet" => EditInPlace(resolved, d => DeleteSheet(d, args)),
                "rename_sheet" => EditInPlace(resolved, d => RenameSheet(d, args)),
                "add_row" => EditInPlace(resolved, d => AddRow(d, args)),
                "csv_to_sheet" => EditInPlace(resolved, d => CsvToSheet(d, args)),
                "find_replace" => EditInPlace(resolved, d => FindReplace(d, args)),
                _ => "未知操作: " + op + "。调 list_operations 查看可用操作。",
            };
            return ServiceResult.Ok(result);
        }
        catch (Exception ex) { LoggerService.LogError("[XlsxEdit]", ex); return ServiceResult.Fail("操作失败: " + ex.Message, ex); }
    }

    // ===== 操作实现 =====

    private static string GetStructure(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var wb = doc.WorkbookPart!.Workbook;
        var sheets = new List<string>();
        foreach (var s in wb.Sheets!.Elements<Sheet>())
        {
            var part = (WorksheetPart)doc.WorkbookPart!.GetPartById(s.Id!);
            var data = part.Worksheet.GetFirstChild<SheetData>();
            int rows = 0, cols = 0;
            // Rows is the highest RowIndex, not the number of Row elements, while columns is the
            // largest count of Cell elements in any one row; a row holding only A1 and D1 counts
            // as 2 columns.
            if (data != null) { foreach (var row in data.Elements<Row>()) { rows = Math.Max(rows, (int)(row.RowIndex?.Value ?? 0)); cols = Math.Max(cols, row.Elements<Cell>().Count()); } }
            sheets.Add($"- **{s.Name}**: {rows}行, {cols}列");
        }
        return $"共 {sheets.Count} 个工作表:\n" + string.Join("\n", sheets);
    }

    /// <summary>
    /// Returns the first max_rows Row elements as tab-separated values; rows and cells absent from
    /// the XML are skipped rather than shown as blanks, and a max_rows of 0 or less yields only the
    /// header line.
    /// </summary>
    private static string GetSheet(string path, Dictionary<string, object?> args)
    {
        var shName = GetStr(args, "sheet_name") ?? "";
        var maxRows = GetInt(args, "max_rows", 50);
        using var doc = SpreadsheetDocument.Open(path, false);
        var part = FindSheet(doc, shName); if (part == null) return "未找到 sheet: " + shName;
        var data = part.Worksheet.GetFirstChild<SheetData>()!;
        var sst = doc.WorkbookPart!.SharedStringTablePart?.SharedStringTable;
        var result = new List<string>();
        int rc = 0;
        foreach (var row in data.Elements<Row>())
        {
            if (rc >= maxRows) break;
            var vals = row.Elements<Cell>().ToList().Select(c => GetCellValue(c, sst)).ToList();
            result.Add(string.Join("\t", vals)); rc++;
        }
        return $"=== {shName} (前{rc}行) ===\n" + string.Join("\n", result);
    }

    /// <summary>
    /// Opens the package writable for a single handler and disposes it when the handler returns;
    /// each handler calls Save on the parts it changes.
    /// </summary>
    private static string EditInPlace(string path, Func<SpreadsheetDocument, string> action)
    {
        using var doc = SpreadsheetDocument.Open(path, true);
        return action(doc);
    }

    /// <summary>
    /// Matches the name with an ordinal, case-sensitive comparison and returns the first hit, or
    /// null when no sheet has that name.
    /// </summary>
    private static WorksheetPart? FindSheet(SpreadsheetDocument doc, string name)
    {
        var sheet = doc.WorkbookPart!.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault(s => s.Name?.Value == name);
        return sheet == null ? null : (WorksheetPart)doc.WorkbookPart!.GetPartById(sheet.Id!);
    }

    /// <summary>
    /// The value first goes through StripMd; a leading "=" then makes a formula, text that
    /// double.TryParse accepts makes a number, and anything else becomes an inline string. The
    /// reply echoes the value as given, not the stripped one.
    /// </summary>
    private static string SetCell(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var shName = GetStr(args, "sheet_name") ?? "";
        var cellRef = GetStr(args, "cell") ?? "";
        var value = GetStr(args, "value") ?? "";
        var part = FindSheet(doc, shName); if (part == null) return "未找到 sheet: " + shName;
        var data = part.Worksheet.GetFirstChild<SheetData>()!;
        // find or create row; rows and cells stay in ascending order
        var rowIdx = (uint)int.Parse(new string(cellRef.Where(char.IsDigit).ToArray()));
        var row = data.Elements<Row>().FirstOrDefault(r => (uint)r.RowIndex! == rowIdx);
        // A missing row goes before the first row with a higher index, or at the end when there is
        // none.
        if (row == null) { row = data.InsertBefore(new Row { RowIndex = rowIdx }, data.Elements<Row>().FirstOrDefault(r => (uint)r.RowIndex! > rowIdx)); }
        // remove old cell if exists
        var existing = row.Elements<Cell>().FirstOrDefault(c => c.CellReference! == cellRef);
        // The reference match is exact, so "b2" would not replace a cell stored as "B2".
        existing?.Remove();
        var cell = new Cell { CellReference = cellRef };
        var stripped = StripMd(value);
        if (stripped.StartsWith("="))
        {
            // Wraps an unquoted sheet name before "!" in single quotes: "=SUM(Data!A1:A3)" becomes
            // "=SUM('Data'!A1:A3)". A name already in quotes is not matched, because the name's
            // character class excludes the quote.
            var fixedF = System.Text.RegularExpressions.Regex.Replace(stripped, @"([=\s,(])([^'=+\-*/&^%<>!:\s,()]+?)!", "$1'$2'!");
            // The formula element is stored without its leading "=", and a cached value of 0 is
            // written with it.
            cell.CellFormula = new CellFormula(fixedF.Substring(1)); cell.DataType = CellValues.Number;
            cell.CellValue = new CellValue("0");
        }
        else if (double.TryParse(stripped, out var num))
        { cell.CellValue = new CellValue(num); cell.DataType = CellValues.Number; }
        else
        { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(stripped)); }
        // In one row, "AA1" comes after "B1": the shorter reference first, then the letters
        row.InsertBefore(cell, row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value is string r
            && (r.Length > cellRef.Length || r.Length == cellRef.Length && string.CompareOrdinal(r, cellRef) > 0)));
        // Saved on every call, so SetCells saves the worksheet once per cell.
        part.Worksheet.Save();
        return $"✅ {cellRef} = {value}";
    }

    /// <summary>
    /// Needs "cells" as a JSON array, such as params_json produces; any other form sets nothing and
    /// still reports 0 cells. Each item must have "cell" and "value" properties, or GetProperty
    /// throws and the operation fails.
    /// </summary>
    private static string SetCells(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var shName = GetStr(args, "sheet_name") ?? "";
        var part = FindSheet(doc, shName); if (part == null) return "未找到 sheet: " + shName;
        int count = 0;
        if (args.TryGetValue("cells", out var cells) && cells is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in je.EnumerateArray())
            {
                var cellRef = item.GetProperty("cell").GetString() ?? "";
                // ToString on a JsonElement gives a string's text or a number's raw digits, so 3.5
                // arrives as "3.5" and is stored as a number.
                var val = item.GetProperty("value").ToString();
                var d = new Dictionary<string, object?> { ["sheet_name"] = shName, ["cell"] = cellRef, ["value"] = val };
                SetCell(doc, d);
                count++;
            }
        }
        return $"✅ 已设置 {count} 个单元格";
    }

    /// <summary>
    /// Performs the same write as set_cell, so only a formula that starts with "=" is stored as a
    /// formula; "SUM(A1:A2)" without it becomes text.
    /// </summary>
    private static string SetFormula(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var shName = GetStr(args, "sheet_name") ?? "";
        var cellRef = GetStr(args, "cell") ?? "";
        var formula = GetStr(args, "formula") ?? "";
        var d = new Dictionary<string, object?> { ["sheet_name"] = shName, ["cell"] = cellRef, ["value"] = formula };
        return SetCell(doc, d);
    }

    private static string SetColWidth(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var shName = GetStr(args, "sheet_name") ?? "";
        var col = GetStr(args, "column") ?? "A";
        var width = GetDouble(args, "width", 18);
        var part = FindSheet(doc, shName); if (part == null) return "未找到 sheet: " + shName;
        // A digit string is taken as a 1-based index; letters are read in base 26 after
        // upper-casing, so "ab" gives 1*26+2 = 28.
        int colIdx = int.TryParse(col, out var ci) ? ci : col.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        // The Columns element is inserted ahead of SheetData, where the spreadsheet schema places
        // it.
        var cols = part.Worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Columns>(); if (cols == null) cols = part.Worksheet.InsertBefore(new DocumentFormat.OpenXml.Spreadsheet.Columns(), part.Worksheet.GetFirstChild<SheetData>());
        // An existing entry is matched only by its Min equalling the index; otherwise a one-column
        // entry is appended with BestFit set.
        var ex = cols.Elements<DocumentFormat.OpenXml.Spreadsheet.Column>().FirstOrDefault(c => (int)(uint)c.Min! == colIdx);
        if (ex != null) ex.Width = width;
        else cols.Append(new DocumentFormat.OpenXml.Spreadsheet.Column { Min = (uint)colIdx, Max = (uint)colIdx, Width = width, BestFit = true });
        part.Worksheet.Save();
        return $"✅ 列 {col} 宽度设为 {width}";
    }

    private static string AddSheet(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var name = GetStr(args, "sheet_name") ?? "Sheet";
        var wb = doc.WorkbookPart!;
        // Names clash here regardless of case, while FindSheet matches case-sensitively.
        if (wb.Workbook.Sheets!.Elements<Sheet>().Any(s => string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase))) return "sheet 已存在: " + name;
        var newPart = wb.AddNewPart<WorksheetPart>();
        newPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(new SheetData());
        newPart.Worksheet.Save();
        var sheets = wb.Workbook.Sheets!;
        // The new SheetId is one above the largest in use: ids 1 and 3 give 4, and a workbook with
        // no sheets gives 1.
        var id = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0u).DefaultIfEmpty(0u).Max() + 1;
        // Id is the relationship id that links the workbook entry to the new worksheet part.
        sheets.Append(new Sheet { Name = name, SheetId = (uint)id, Id = wb.GetIdOfPart(newPart) });
        wb.Workbook.Save();
        return "✅ 已创建 sheet: " + name;
    }

    private static string DeleteSheet(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var name = GetStr(args, "sheet_name") ?? "";
        var wb = doc.WorkbookPart!;
        var s = wb.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault(x => x.Name == name);
        if (s == null) return "未找到 sheet: " + name;
        // The Sheet element is detached first, and its Id attribute is still read afterwards to
        // find and delete the worksheet part.
        s.Remove(); wb.DeletePart(wb.GetPartById(s.Id!)); wb.Workbook.Save();
        return "✅ 已删除 sheet: " + name;
    }

    private static string RenameSheet(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var oldName = GetStr(args, "old_name") ?? ""; var newName = GetStr(args, "new_name") ?? "";
        var s = doc.WorkbookPart!.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault(x => x.Name == oldName);
        if (s == null) return "未找到 sheet: " + oldName;
        // The clash check uses the name as given, and the stored name is then cut to 31
        // characters; the reply shows the uncut name.
        if (doc.WorkbookPart.Workbook.Sheets!.Elements<Sheet>().Any(x => x != s && string.Equals(x.Name?.Value, newName, StringComparison.OrdinalIgnoreCase))) return "sheet 已存在: " + newName;
        s.Name = newName.Length > 31 ? newName[..31] : newName;
        doc.WorkbookPart.Workbook.Save();
        return $"✅ {oldName} → {newName}";
    }

    private static string AddRow(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var shName = GetStr(args, "sheet_name") ?? "";
        var part = FindSheet(doc, shName); if (part == null) return "未找到 sheet: " + shName;
        var data = part.Worksheet.GetFirstChild<SheetData>()!;
        uint maxRow = 0;
        // A row without a RowIndex counts as 0, so an empty sheet gets row 1, and appending max+1
        // at the end keeps rows ascending.
        foreach (var r in data.Elements<Row>()) maxRow = Math.Max(maxRow, (uint)(r.RowIndex ?? 0u));
        uint newRow = maxRow + 1;
        var row = new Row { RowIndex = newRow };
        if (args.TryGetValue("values", out var vals) && vals is System.Text.Json.JsonElement jv && jv.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            int ci = 0;
            foreach (var v in jv.EnumerateArray())
            {
                // Values fill columns from A onward through ColName and use the same
                // double.TryParse test as SetCell, but without StripMd or formulas, so "=A1" is
                // stored as text.
                var val = v.ToString();
                var cell = new Cell { CellReference = ColName(ci) + newRow };
                if (double.TryParse(val, out var nv)) { cell.CellValue = new CellValue(nv); cell.DataType = CellValues.Number; }
                else { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(val)); }
                row.Append(cell);
                ci++;
            }
        }
        data.Append(row);
        part.Worksheet.Save();
        return $"✅ 已追加第 {newRow} 行";
    }

    private static string CsvToSheet(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var shName = GetStr(args, "sheet_name") ?? "CSV";
        var csv = GetStr(args, "csv_content") ?? "";
        // Create new sheet; an existing name is refused, not imported into
        var created = AddSheet(doc, new Dictionary<string, object?> { ["sheet_name"] = shName });
        // AddSheet signals success only through its ✅ prefix, so any other reply, such as one for
        // an existing name, is passed back unchanged.
        if (!created.StartsWith("✅")) return created;
        var part = FindSheet(doc, shName)!;
        var data = part.Worksheet.GetFirstChild<SheetData>()!;
        // Parse CSV
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        for (int r = 0; r < lines.Length; r++)
        {
            var row = new Row { RowIndex = (uint)(r + 1) };
            // A field in double quotes keeps its commas, and "" in it is one quote
            var cells = System.Text.RegularExpressions.Regex.Matches(lines[r], @"(?:^|,)(?:\s*""((?:[^""]|"""")*)""\s*(?=,|$)|([^,]*))");
            for (int c = 0; c < cells.Count; c++)
            {
                // Group 1 is a quoted field with "" reduced to one quote; group 2 is an unquoted
                // field, trimmed of spaces and stray quotes. For a,"x, y",3 the cells are a, then
                // x, y with its comma kept, then the number 3.
                var val = cells[c].Groups[1].Success ? cells[c].Groups[1].Value.Replace("\"\"", "\"") : cells[c].Groups[2].Value.Trim().Trim('"');
                var cell = new Cell { CellReference = ColName(c) + (r + 1) };
                if (double.TryParse(val, out var num)) { cell.CellValue = new CellValue(num); cell.DataType = CellValues.Number; }
                else { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(val)); }
                row.Append(cell);
            }
            data.Append(row);
        }
        part.Worksheet.Save();
        return $"✅ CSV 已导入 sheet: {shName} ({lines.Length}行)";
    }

    /// <summary>
    /// Replaces text in every cell of every sheet whose displayed text contains find_text, compared
    /// ordinally and case-sensitively. A matching cell is rebuilt as an inline string, so a number,
    /// or a formula whose cached value matched, loses its type and formula. The total counts cells,
    /// not occurrences.
    /// </summary>
    private static string FindReplace(SpreadsheetDocument doc, Dictionary<string, object?> args)
    {
        var find = GetStr(args, "find_text") ?? ""; var repl = GetStr(args, "replace_text") ?? "";
        if (string.IsNullOrWhiteSpace(find)) return "请提供 find_text";
        int total = 0;
        var wb = doc.WorkbookPart!;
        var sst = wb.SharedStringTablePart?.SharedStringTable;
        foreach (var s in wb.Workbook.Sheets!.Elements<Sheet>())
        {
            var part = (WorksheetPart)wb.GetPartById(s.Id!);
            var data = part.Worksheet.GetFirstChild<SheetData>()!;
            // The cells are copied to a list so that ReplaceChild does not disturb the
            // enumeration.
            foreach (var row in data.Elements<Row>())
            foreach (var cell in row.Elements<Cell>().ToList())
            {
                var val = GetCellValue(cell, sst);
                if (val.Contains(find))
                {
                    var newVal = val.Replace(find, repl);
                    var newCell = new Cell { CellReference = cell.CellReference };
                    newCell.DataType = CellValues.InlineString;
                    newCell.InlineString = new InlineString(new Text(newVal));
                    row.ReplaceChild(newCell, cell);
                    total++;
                }
            }
            // Each worksheet is saved whether or not anything in it changed.
            part.Worksheet.Save();
        }
        return $"✅ 替换了 {total} 处";
    }

    // ===== 辅助 =====

    private static string GetCellValue(Cell cell, SharedStringTable? sst)
    {
        // Shared strings are looked up by index; with no table or an out-of-range index, the raw
        // index text is returned. Inline strings have no CellValue, so their text comes from
        // InnerText.
        if (cell.DataType?.Value == CellValues.SharedString && sst != null)
        { if (int.TryParse(cell.CellValue?.Text, out var idx) && idx < sst.Count()) return sst.ElementAt(idx).InnerText; }
        return cell.CellValue?.Text ?? cell.InnerText;
    }

    /// <summary>
    /// Removes Markdown bold, italic, double-underscore, strike and code markers around text, then
    /// trims. The ** rule runs before the * rule, so "**42**" becomes "42" and then parses as a
    /// number in SetCell.
    /// </summary>
    private static string StripMd(string s)
    {
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\*\*(.+?)\*\*", "$1");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\*(.+?)\*", "$1");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"__(.+?)__", "$1");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"~~(.+?)~~", "$1");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"`(.+?)`", "$1");
        return s.Trim();
    }

    /// <summary>
    /// Turns a 0-based index into column letters: 0 is A and 25 is Z; for 26 the loop writes A,
    /// sets idx to 0, then writes another A, giving AA.
    /// </summary>
    private static string ColName(int idx)
    {
        string r = "";
        // Subtracting 1 after the division means the letters have no zero digit: for 27 the loop
        // writes B, sets idx to 0, then writes A, giving AB.
        do { r = (char)('A' + idx % 26) + r; idx = idx / 26 - 1; } while (idx >= 0);
        return r;
    }

    /// <summary>
    /// Tries the exact key first, then any key that is equal ignoring case; a key that is present
    /// but holds null counts as absent.
    /// </summary>
    private static bool TryGetValue(Dictionary<string, object?> dict, string key, out object? value)
    {
        if (dict.TryGetValue(key, out value)) return value != null;
        foreach (var kv in dict)
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            { value = kv.Value; return kv.Value != null; }
        value = null; return false;
    }

    private static string? GetStr(Dictionary<string, object?> dict, string key)
    {
        // A blank string becomes null so that the callers' ?? defaults take over.
        if (TryGetValue(dict, key, out var v) && v != null) { var s = v.ToString(); return string.IsNullOrWhiteSpace(s) ? null : s; }
        return null;
    }

    private static int GetInt(Dictionary<string, object?> dict, string key, int fallback = 0)
    {
        if (!TryGetValue(dict, key, out var v) || v == null) return fallback;
        // GetInt32 throws on a non-integer number such as 2.5, which ExecuteAsync reports as a
        // failure; a string that fails to parse gives the fallback.
        if (v is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Number) return je.GetInt32();
        return int.TryParse(v.ToString(), out var i) ? i : fallback;
    }

    private static double GetDouble(Dictionary<string, object?> dict, string key, double fallback = 0)
    {
        if (!TryGetValue(dict, key, out var v) || v == null) return fallback;
        if (v is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Number) return je.GetDouble();
        return double.TryParse(v.ToString(), out var d) ? d : fallback;
    }

    /// <summary>
    /// Rooted paths are used as given; relative ones are joined under the workspace directory and,
    /// when one is set, the active project folder, then normalised with GetFullPath.
    /// </summary>
    private static string ResolvePath(string path)
    {
        if (PathSecurity.HasTraversal(path)) return "";
        if (Path.IsPathRooted(path)) return path;
        var workDir = WorkspaceService.GetWorkspaceDir();
        var project = WorkspaceService.ActiveProjectName;
        return string.IsNullOrWhiteSpace(project) ? Path.GetFullPath(Path.Combine(workDir, path)) : Path.GetFullPath(Path.Combine(workDir, project, path));
    }
}
