/*
 * Swaps Mermaid fenced blocks and display-math blocks in Markdown for numbered placeholder tokens,
 * then puts the original text back. Each Protect method splits the text into lines and stores each
 * block's text in a dictionary the caller supplies, keyed by its placeholder. It writes the
 * placeholder in place of the block. The matching Restore method replaces every key found in that
 * dictionary, so the same dictionary must be passed to both calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Markdig;
using Markdig.Extensions;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace AcademicPaperAssistant.Services.Features;

public static class MathMermaidProtector
{
    public static string ProtectMermaidBlocks(string markdown, Dictionary<string, string> placeholders)
    {
        if (string.IsNullOrEmpty(markdown)) return markdown;

        // Splitting on all three line endings and rebuilding with AppendLine turns every ending
        // into Environment.NewLine and adds a trailing newline.
        var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var sb = new StringBuilder();
        bool inMermaid = false;
        var mermaidContent = new List<string>();
        int blockIdx = 0;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            
            if (!inMermaid)
            {
                // The opening fence line is kept in the output, so only the inner lines are hidden
                // behind the placeholder.
                if (trimmed.StartsWith("```mermaid") || trimmed.StartsWith("~~~mermaid"))
                {
                    inMermaid = true;
                    mermaidContent.Clear();
                    sb.AppendLine(line);
                    continue;
                }
            }
            
            if (inMermaid)
            {
                if (trimmed == "```" || trimmed == "~~~")
                {
                    var content = string.Join("\n", mermaidContent);
                    // Numbering starts at 0 on each call, so the first block becomes
                    // @@LWT_MERMAID_BLOCK_0@@ and the second @@LWT_MERMAID_BLOCK_1@@.
                    var ph = $"@@LWT_MERMAID_BLOCK_{blockIdx++}@@";
                    placeholders[ph] = content;
                    
                    sb.AppendLine(ph);
                    sb.AppendLine(line); // 附加结束标记，方便 Markdig 正确识别 FencedCodeBlock 边界
                    
                    inMermaid = false;
                    mermaidContent.Clear();
                    continue;
                }
            }
            
            if (inMermaid)
            {
                mermaidContent.Add(line);
            }
            else
            {
                sb.AppendLine(line);
            }
        }
        
        // An unclosed fence with at least one inner line makes the method return the untouched
        // input, though placeholders for earlier blocks stay in the dictionary. A fence opened on
        // the last line with nothing after it falls through to the rebuilt text.
        if (inMermaid && mermaidContent.Count > 0)
        {
            return markdown;
        }

        return sb.ToString();
    }

    public static string RestoreMermaidBlocks(string markdown, Dictionary<string, string> placeholders)
    {
        // The closing @@ keeps keys from overlapping, so replacing @@LWT_MERMAID_BLOCK_1@@ cannot
        // touch @@LWT_MERMAID_BLOCK_10@@.
        if (placeholders.Count == 0) return markdown;
        foreach (var kvp in placeholders)
        {
            markdown = markdown.Replace(kvp.Key, kvp.Value);
        }
        return markdown;
    }

    public static string ProtectDisplayMathBlocks(string markdown, Dictionary<string, string> placeholders)
    {
        if (string.IsNullOrEmpty(markdown)) return markdown;

        var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var sb = new StringBuilder();
        bool inDisplayMath1 = false; // $$
        bool inDisplayMath2 = false; // \[
        var mathContent = new List<string>();
        int blockIdx = 0;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            
            if (!inDisplayMath1 && !inDisplayMath2)
            {
                // The length check rejects a bare "$$$$", while "$$x$$" (length 5) is treated as a
                // one-line block. The whole line, indentation included, is stored.
                if ((trimmed.StartsWith("$$") && trimmed.EndsWith("$$") && trimmed.Length > 4) || 
                    (trimmed.StartsWith("\\[") && trimmed.EndsWith("\\]") && trimmed.Length > 4))
                {
                    var ph = $"@@LWT_MATH_BLOCK_{blockIdx++}@@";
                    placeholders[ph] = line;
                    sb.AppendLine(ph);
                }
                else if (trimmed == "$$")
                {
                    inDisplayMath1 = true;
                    mathContent.Clear();
                    mathContent.Add(line);
                }
                else if (trimmed == "\\[")
                {
                    inDisplayMath2 = true;
                    mathContent.Clear();
                    mathContent.Add(line);
                }
                else
                {
                    sb.AppendLine(line);
                }
            }
            else
            {
                mathContent.Add(line);
                // A block closes only on the delimiter that opened it. The closing line is stored
                // too, so restoring brings back both delimiters.
                if ((inDisplayMath1 && trimmed == "$$") || (inDisplayMath2 && trimmed == "\\]"))
                {
                    var content = string.Join("\n", mathContent);
                    var ph = $"@@LWT_MATH_BLOCK_{blockIdx++}@@";
                    placeholders[ph] = content;
                    sb.AppendLine(ph);
                    
                    inDisplayMath1 = false;
                    inDisplayMath2 = false;
                    mathContent.Clear();
                }
            }
        }
        
        // If no closing delimiter arrives, the buffered lines are written back unchanged at the
        // end.
        if (mathContent.Count > 0) // Restore if unclosed
        {
            foreach (var l in mathContent) sb.AppendLine(l);
        }

        return sb.ToString();
    }

    /// <summary>
    /// This replaces every key in the dictionary, so it would also restore Mermaid placeholders
    /// held in the same dictionary.
    /// </summary>
    public static string RestoreDisplayMathBlocks(string markdown, Dictionary<string, string> placeholders)
    {
        if (placeholders.Count == 0) return markdown;
        foreach (var kvp in placeholders)
        {
            markdown = markdown.Replace(kvp.Key, kvp.Value);
        }
        return markdown;
    }
}
