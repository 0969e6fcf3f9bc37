/*
 * Turns a Markdown pipe table, given as raw text lines, into an Open XML Word table appended to
 * the document body. Separator lines are dropped, the first remaining row fixes the column count,
 * and every row is then built cell by cell with borders, shading and fonts taken from the table
 * settings in ExportOptions. A row counts as a header only when a separator line exists and there
 * are at least two data rows. Cell text is written by AddCellTextWithLineBreaks while the shared
 * _cellRunPropsOverride field holds that cell's run formatting, so the field is set right before
 * that call and cleared right after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using AcademicPaperAssistant.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Draw = DocumentFormat.OpenXml.Drawing;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Svg;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using WNumbering = DocumentFormat.OpenXml.Wordprocessing.Numbering;
using WShdAlias = DocumentFormat.OpenXml.Wordprocessing.Shading;

namespace AcademicPaperAssistant.Services.Features
{
    public partial class MarkdownToWordService : IFeatureService, IMarkdownExportContext
    {
        /// <summary>
        /// The table is built entirely in memory and appended only at the end, so a failure
        /// anywhere before that adds nothing to the body.
        /// </summary>
        private void AddTableToWord(Body body, List<string> tableRows, ExportOptions options)
        {
            try
            {
                if (tableRows.Count < 1) return;

                // Lines made only of pipes, dashes, colons and whitespace (for example
                // "|---|:--:|") are alignment separators and are dropped; an empty line does not
                // match, because the pattern needs at least one character, so it stays as a data
                // row.
                var dataRows = new List<string>();
                foreach (var row in tableRows)
                    if (!Regex.IsMatch(row.Trim(), @"^[\|\-:\s]+$"))
                        dataRows.Add(row);
                if (dataRows.Count == 0) return;

                // Column count comes from the first data row alone: later rows with more cells are
                // cut to this width, and shorter rows are padded with empty cells. Returning on
                // zero also keeps the width division below from dividing by zero.
                int colCount = ParseTableRow(dataRows[0]).Length;
                if (colCount == 0) return;

                var table = new DocumentFormat.OpenXml.Wordprocessing.Table();

                // A percentage width of 5000 is counted in fiftieths of a percent, so the table
                // spans the full text width.
                var tblPr = new TableProperties(
                    new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                    new TableJustification { Val = TableRowAlignmentValues.Left },
                    new TableCellSpacing { Width = "0", Type = TableWidthUnitValues.Dxa });

                var borders = new TableBorders();
                // A null TableStyle counts as Academic; any value other than "Academic" gets the
                // full single-line grid.
                bool isAcademic = (options.TableStyle ?? "Academic") == "Academic";
                
                // Border sizes are in eighths of a point: 18 is 2.25 pt for the heavy top and
                // bottom rules, 8 is 1 pt, and 4 is 0.5 pt for the inner grid lines.
                borders.Append(new TopBorder
                    {
                        Val = BorderValues.Single,
                        Size = isAcademic ? 18U : 8U, // 学术风格顶边加粗作为表头分割线
                        Color = "000000"
                    },
                    new LeftBorder
                    {
                        Val = isAcademic ? BorderValues.None : BorderValues.Single,
                        Size = isAcademic ? 0U : 8U, 
                        Color = isAcademic ? "auto" : "000000"
                    },
                    new BottomBorder
                    {
                        Val = BorderValues.Single,
                        Size = isAcademic ? 18U : 8U, // 学术风格底边加粗
                        Color = "000000"
                    },
                    new RightBorder
                    {
                        Val = isAcademic ? BorderValues.None : BorderValues.Single,
                        Size = isAcademic ? 0U : 8U,
                        Color = isAcademic ? "auto" : "000000"
                    },
                    new InsideHorizontalBorder
                    {
                        Val = isAcademic ? BorderValues.None : BorderValues.Single,
                        Size = isAcademic ? 0U : 4U,
                        Color = isAcademic ? "auto" : "000000"
                    },
                    new InsideVerticalBorder
                    {
                        Val = isAcademic ? BorderValues.None : BorderValues.Single,
                        Size = isAcademic ? 0U : 4U,
                        Color = isAcademic ? "auto" : "000000"
                    });

                tblPr.Append(borders);

                tblPr.Append(new TableLook { Val = "04A0" });
                table.AppendChild(tblPr);

                var tblGrid = new TableGrid();
                // The widths split 9000 twips evenly by integer division; for example, 3 columns
                // give 3000 each, while 7 columns give 1285 each, which totals 8995.
                int gridW = 9000 / colCount;
                for (int i = 0; i < colCount; i++)
                    tblGrid.Append(new GridColumn { Width = gridW.ToString() });
                table.AppendChild(tblGrid);

                // This checks the original lines, because the separator was already removed from
                // dataRows.
                bool hasSep = tableRows.Any(l => Regex.IsMatch(l.Trim(), @"^[\|\-:\s]+$"));

                for (int rowIdx = 0; rowIdx < dataRows.Count; rowIdx++)
                {
                    string[] cells = ParseTableRow(dataRows[rowIdx]);
                    if (cells.Length == 0) continue;

                    var row = new DocumentFormat.OpenXml.Wordprocessing.TableRow();

                    // A single-row table is never styled as a header, even when a separator
                    // follows it.
                    bool isHeader = rowIdx == 0 && dataRows.Count > 1 && hasSep;
                    if (isHeader)
                    {
                        var rPr = new TableRowProperties(
                            new TableRowHeight { Val = 400 });
                        row.Append(rPr);
                    }

                    for (int colIdx = 0; colIdx < colCount; colIdx++)
                    {
                        var cell = new DocumentFormat.OpenXml.Wordprocessing.TableCell();

                        var cellPr = new TableCellProperties(
                            new TableCellWidth { Width = gridW.ToString(), Type = TableWidthUnitValues.Dxa });

                        if (isAcademic)
                        {
                            // In Academic style every cell border is off except a 1 pt line under
                            // header cells. Together with the heavy table top and bottom borders,
                            // this draws the three-rule layout.
                            var cellBorders = new TableCellBorders(
                                new TopBorder { Val = BorderValues.None, Size = 0U, Color = "auto" },
                                new LeftBorder { Val = BorderValues.None, Size = 0U, Color = "auto" },
                                new BottomBorder 
                                { 
                                    Val = isHeader ? BorderValues.Single : BorderValues.None, 
                                    Size = isHeader ? 8U : 0U,
                                    Color = isHeader ? "000000" : "auto"
                                },
                                new RightBorder { Val = BorderValues.None, Size = 0U, Color = "auto" });
                            cellPr.Append(cellBorders);
                        }

                        // This compares TableStyle directly, so a null style, which counts as
                        // Academic above, never gets the blue header fill.
                        if (isHeader && options.TableStyle == "Grid")
                        {
                            cellPr.Append(new DocumentFormat.OpenXml.Wordprocessing.Shading
                            {
                                Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear,
                                Fill = "2E74B5",
                                Color = "FFFFFF"
                            });
                        }

                        cellPr.Append(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Top });
                        cell.Append(cellPr);

                        // Padding for rows that have fewer cells than colCount.
                        string cellText = colIdx < cells.Length ? cells[colIdx] : "";
                        var para = new Paragraph(
                            new ParagraphProperties(
                                new SpacingBetweenLines { After = "40", Before = "20" },
                                new Justification { Val = JustificationValues.Left }));

                        // A fresh RunProperties is created for each cell, so the bold and
                        // white-colour additions for header cells never carry over to body cells.
                        // If TableFontName is null, the same fixed default font is used for all
                        // three script slots.
                        _cellRunPropsOverride = new RunProperties(
                            new RunFonts
                            {
                                Ascii = options.TableFontName ?? "宋体",
                                HighAnsi = options.TableFontName ?? "宋体",
                                EastAsia = options.TableFontName ?? "宋体"
                            });

                        if (isHeader)
                        {
                            if (options.TableHeaderBold)
                                _cellRunPropsOverride.Append(new Bold());
                            if (options.TableStyle == "Grid")
                                _cellRunPropsOverride.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "FFFFFF" });
                        }

                        // The same size string is used for both the normal and the complex-script
                        // font size, so mixed-script text in a cell stays one size.
                        string tableFontSize = PtToHalfPt(options.TableFontSize);
                        _cellRunPropsOverride.Append(
                            new FontSize { Val = tableFontSize },
                            new DocumentFormat.OpenXml.Wordprocessing.FontSizeComplexScript { Val = tableFontSize });

                        AddCellTextWithLineBreaks(para, cellText);
                        // Reset so the override applies only to this cell's text.
                        _cellRunPropsOverride = null;

                        cell.Append(para);
                        row.Append(cell);
                    }

                    table.Append(row);
                }

                body.AppendChild(table);
                // The empty paragraph keeps the table from running straight into whatever is
                // appended next, such as another table.
                body.AppendChild(new Paragraph());
            }
            catch (Exception)
            {
                // 静默处理
            }
        }
    }
}
