/*
 * Cleans up model-written draw.io cell XML in a fixed sequence of passes. First text passes remove
 * fences, declarations, comments, wrapper tags, surrounding prose and unescaped attribute
 * characters. The text is then parsed and structural passes run over one list of top-level
 * elements: lifting nested cells, dropping reserved root cells, renumbering ids and repairing
 * references. Each later pass relies on the ones before it; the reference pass, for example, uses
 * the id set that renumbering builds. Every change is logged in fixes, and a non-empty list is
 * what marks the result as repaired rather than valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 校验并修复 AI 生成的 mxCell 列表（DrawIOAgentTools 提示词里的规则）：去掉代码块、注释、说明文字和
/// mxfile/diagram/mxGraphModel/root 包裹；转义属性值里的 &lt; &gt; &amp;；把嵌套的 mxCell 提为兄弟节点；
/// 去掉根节点 0/1（WrapWithMxFile 会补上）；id 唯一且从 2 起；parent/source/target 指向存在的 cell。
/// isValid 表示原文已符合全部规则；否则 error 说明问题，fixedXml 为修复后的 cell 列表（无法修复时为 null），
/// fixes 逐条列出所做的修复。
/// </summary>
public static class DrawIOXmlFixer
{
    /// <summary>
    /// Stripped in this order; only the tags are removed, so the cells inside each wrapper remain
    /// in place.
    /// </summary>
    private static readonly string[] Wrappers = { "mxfile", "diagram", "mxGraphModel", "root" };

    public static (bool isValid, string? error, string? fixedXml, List<string> fixes) ValidateAndFix(string mxCellXml)
    {
        var fixes = new List<string>();
        var xml = (mxCellXml ?? "").Trim();

        // 代码块、XML 声明、注释
        var unfenced = Regex.Replace(xml, @"```[a-zA-Z]*", "");
        if (unfenced != xml) { fixes.Add("去掉 Markdown 代码块标记"); xml = unfenced; }
        var noDecl = Regex.Replace(xml, @"<\?xml[^>]*\?>", "");
        if (noDecl != xml) { fixes.Add("去掉 XML 声明"); xml = noDecl; }
        var comments = Regex.Matches(xml, @"<!--[\s\S]*?-->").Count;
        if (comments > 0) { xml = Regex.Replace(xml, @"<!--[\s\S]*?-->", ""); fixes.Add($"去掉 {comments} 处 XML 注释"); }

        // 包裹标签
        foreach (var w in Wrappers)
        {
            // Matches opening, closing and self-closing forms, with or without attributes, e.g.
            // <diagram id="x"> and </diagram>.
            var stripped = Regex.Replace(xml, $@"</?{w}(\s[^>]*)?/?>", "");
            if (stripped != xml) { fixes.Add($"去掉包裹标签 <{w}>"); xml = stripped; }
        }

        // cell 之外的说明文字
        var first = xml.IndexOf('<');
        var last = xml.LastIndexOf('>');
        // Text with no tag at all, or no mxCell anywhere, cannot be repaired, and the check stops
        // here.
        if (first < 0 || last < first || !xml.Contains("<mxCell"))
            return (false, "没有找到 mxCell 元素", null, fixes);
        // Anything before the first "<" or after the last ">" is treated as prose and cut off.
        if (xml[..first].Trim().Length > 0 || xml[(last + 1)..].Trim().Length > 0)
        {
            fixes.Add("去掉 XML 之外的说明文字");
            xml = xml[first..(last + 1)];
        }

        // 属性值里未转义的 < > &
        xml = Regex.Replace(xml, @"(\s[\w:]+\s*=\s*)""([^""]*)""", m =>
        {
            var value = m.Groups[2].Value;
            var escaped = Regex.Replace(value, @"&(?!(amp|lt|gt|quot|apos|#\d+|#x[0-9a-fA-F]+);)", "&amp;")
                .Replace("<", "&lt;").Replace(">", "&gt;");
            if (escaped == value) return m.Value;
            fixes.Add($"转义属性{m.Groups[1].Value.Trim().TrimEnd('=').Trim()}的值中的特殊字符");
            return m.Groups[1].Value + "\"" + escaped + "\"";
        });

        XElement container;
        // Wrapped in a synthetic root because the input is a list of sibling elements, which is
        // not a single XML document.
        try { container = XElement.Parse("<root>" + xml + "</root>"); }
        catch (Exception ex) { return (false, "XML 无法解析: " + ex.Message, null, fixes); }

        var cells = container.Elements().ToList();

        // 嵌套的 mxCell 提为兄弟节点（无 parent 时以外层 cell 为容器）
        for (var i = 0; i < cells.Count; i++)
        {
            var outer = cells[i];
            // The object and UserObject forms keep their own direct mxCell child, which holds the
            // geometry; every other nested mxCell is lifted out.
            var nested = outer.Descendants("mxCell").Where(c => !(IsObject(outer) && c.Parent == outer)).ToList();
            var insertAt = i + 1;
            foreach (var inner in nested)
            {
                // Nested cells come in document order, so a grandchild finds its already-detached
                // parent cell as holder and gets that cell's id as parent.
                var holder = inner.Ancestors().First(a => a.Name == "mxCell" || IsObject(a));
                inner.Remove();
                if (inner.Attribute("parent") == null && holder.Attribute("id") != null)
                    inner.SetAttributeValue("parent", holder.Attribute("id")!.Value);
                fixes.Add($"把嵌套在 cell {holder.Attribute("id")?.Value ?? "?"} 里的 cell {inner.Attribute("id")?.Value ?? "?"} 移为同级");
                // Lifted cells go right after their outer cell to keep the reading order, and the
                // outer loop later visits them too.
                cells.Insert(insertAt++, inner);
            }
        }

        // 根节点 0/1 由 WrapWithMxFile 补上
        foreach (var root in cells.Where(c => c.Name == "mxCell" && c.Attribute("id")?.Value is "0" or "1"
                                              && c.Attribute("vertex") == null && c.Attribute("edge") == null).ToList())
        {
            cells.Remove(root);
            fixes.Add($"去掉根节点 cell {root.Attribute("id")!.Value}");
        }

        // id 唯一且从 2 起
        var used = new HashSet<string>();
        // New ids start one above the largest numeric id, and never below 2: ids "2", "5" and
        // "abc" give next = 6.
        var next = cells.Select(c => int.TryParse(c.Attribute("id")?.Value, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        if (next < 2) next = 2;
        foreach (var cell in cells)
        {
            var id = cell.Attribute("id")?.Value;
            // The first cell to claim an id keeps it. Later duplicates, missing ids and the
            // reserved 0 and 1 get fresh numbers.
            if (!string.IsNullOrEmpty(id) && id is not ("0" or "1") && used.Add(id)) continue;
            var newId = (next++).ToString();
            cell.SetAttributeValue("id", newId);
            used.Add(newId);
            fixes.Add(string.IsNullOrEmpty(id) ? $"给缺少 id 的 cell 分配 id {newId}" : $"重复或保留的 id {id} 改为 {newId}");
        }

        // parent 指向存在的 cell；连线端点指向存在的 cell
        foreach (var cell in cells)
        {
            // For an object or UserObject, id sits on the wrapper but parent/source/target sit on
            // its inner mxCell.
            var body = IsObject(cell) ? cell.Element("mxCell") : cell;
            if (body == null) continue;
            var id = cell.Attribute("id")!.Value;
            var parent = body.Attribute("parent")?.Value;
            // Parent "1" is always accepted because the wrapper supplies it; a missing,
            // self-referencing or unknown parent is reset to 1.
            if (parent == null || (parent != "1" && (parent == id || !used.Contains(parent))))
            {
                body.SetAttributeValue("parent", "1");
                fixes.Add(parent == null ? $"cell {id} 缺少 parent，设为 1" : $"cell {id} 的 parent {parent} 不存在，改为 1");
            }
            foreach (var end in new[] { "source", "target" })
            {
                var r = body.Attribute(end)?.Value;
                if (r != null && !used.Contains(r))
                {
                    // A dangling endpoint is removed rather than guessed, leaving the edge without
                    // that end.
                    body.Attribute(end)!.Remove();
                    fixes.Add($"连线 {id} 的 {end} {r} 不存在，已去掉");
                }
            }
        }

        if (cells.Count == 0)
            return (false, "没有可用的 mxCell 元素", null, fixes);
        // Only with zero fixes is the input reported valid, and then the original trimmed text is
        // returned rather than the re-serialized cells.
        if (fixes.Count == 0)
            return (true, null, (mxCellXml ?? "").Trim(), fixes);
        var fixedXml = string.Join("\n", cells.Select(c => c.ToString()));
        return (false, $"XML 不符合规则，已自动修复 {fixes.Count} 处", fixedXml, fixes);
    }

    private static bool IsObject(XElement e) => e.Name == "UserObject" || e.Name == "object";
}
