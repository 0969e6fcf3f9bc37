/*
 * Holds a parsed table: its header cells, its rows of cells, a count of inconsistent rows and a
 * warning text.
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>表格解析结果</summary>
public class ParseResult
{
    public string[] Headers { get; set; } = Array.Empty<string>();
    public List<string[]> Rows { get; set; } = new();
    public int InconsistentRowCount { get; set; }
    public string Warning { get; set; } = "";
}
