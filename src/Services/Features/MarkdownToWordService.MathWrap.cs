/*
 * Adds LaTeX math delimiters to Markdown text. AutoWrapMathExpressions first turns escaped numeric
 * citations into plain brackets. It then swaps existing formulas and long underscore identifiers
 * for control-character placeholders so later patterns cannot split them. Each remaining paragraph
 * then either becomes a $$ display block (through IsDisplayMath and HasComplexStructure) or has
 * each line passed through WrapInlineMath. The placeholders are restored last, so the protection
 * must stay before the paragraph pass.
 */
using System;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace AcademicPaperAssistant.Services.Features;

public partial class MarkdownToWordService : IFeatureService, IMarkdownExportContext
{
    /// <summary>
    /// Regex alternation with no anchors, used by IsDisplayMath: any single occurrence of one of
    /// these commands anywhere in a line is enough to match.
    /// </summary>
    private const string LaTeXCmd =
        // 文本/字体变体
        @"\\mathbf|\\mathrm|\\mathbb|\\mathcal|\\mathit|\\mathsf|\\mathtt|\\boldsymbol|\\text|" +
        // 结构命令
        @"\\frac|\\sqrt|\\binom|" +
        // 运算符
        @"\\min|\\max|\\sum|\\prod|\\int|\\arg|\\lim|\\log|\\sin|\\cos|\\tan|\\cot|\\sec|\\csc|\\exp|\\ln|\\det|\\dim|\\gcd|\\hom|\\inf|\\ker|\\Pr|\\sup|" +
        // 符号
        @"\\partial|\\infty|\\nabla|\\alpha|\\beta|\\gamma|\\delta|\\epsilon|\\theta|\\lambda|\\mu|\\sigma|\\omega|\\Phi|\\Omega|\\Delta|\\Gamma|" +
        // 定界符
        @"\\left|\\right|" +
        // 关系/运算符
        @"\\cdot|\\times|\\pm|\\leq|\\geq|\\neq|\\approx|\\equiv|\\rightarrow|\\Rightarrow|\\forall|\\exists|\\in|\\notin|\\cup|\\cap|\\setminus|\\subseteq|\\supseteq|\\subset|\\supset|\\emptyset|\\varnothing|\\therefore|\\because|\\mapsto|\\longrightarrow|\\Longrightarrow|" +
        // 省略号
        @"\\ldots|\\cdots|\\vdots|\\ddots|" +
        // 定界符
        @"\\langle|\\rangle|\\|\\\\|\\\|";

    /// <summary>对 Markdown 文本中的数学表达式自动添加 $...$ / $$...$$ 包裹</summary>
    public static string AutoWrapMathExpressions(string markdown)
    {
        // Null and empty input come back unchanged.
        if (string.IsNullOrEmpty(markdown)) return markdown;

        // 前置处理：裸包裹的参考文献标记 \[1\] → [1]
        // 多数 AI 回答会输出 \[1\] 而非标准的 [1] 引用格式
        markdown = Regex.Replace(markdown, @"\\\[([^\]\r\n]*?)\\\]", m =>
        {
            // Only a citation body made of digits, whitespace and list separators with at least
            // one digit is rewritten: "\[1, 2\]" becomes "[1, 2]", while "\[x\]" is kept for the
            // display-formula protection below.
            var inner = m.Groups[1].Value;
            if (Regex.IsMatch(inner, @"^[\s\d,，、\-–—]+$") && Regex.IsMatch(inner, @"\d"))
                return "[" + inner.Trim() + "]";
            return m.Value;
        });

        // Maps each placeholder to the exact text it replaced. The shared idx counter keeps keys
        // unique across all protection stages.
        var saved = new System.Collections.Generic.Dictionary<string, string>();
        int idx = 0;

        // 保护已有的 $$...$$ 块级公式
        markdown = Regex.Replace(markdown, @"\$\$([\s\S]*?)\$\$",
            m => { var k = $"\u0001DB_{idx++}\u0001"; saved[k] = m.Value; return k; });

        // 保护已有的 \[...\] 块级公式
        markdown = Regex.Replace(markdown, @"\\\[[\s\S]*?\\\]",
            m => { var k = $"\u0001DB_{idx++}\u0001"; saved[k] = m.Value; return k; });

        // 保护已有的 \(...\) 行内公式
        markdown = Regex.Replace(markdown, @"\\\([\s\S]*?\\\)",
            m => { var k = $"\x01IL_{idx++}\x01"; saved[k] = m.Value; return k; });

        // 保护已有的 $...$ 行内公式
        markdown = Regex.Replace(markdown, @"(?<!\$)\$(?!\$)([^\$\n]+?)\$(?!\$)",
            m => { var k = $"\x01IL_{idx++}\x01"; saved[k] = m.Value; return k; });

        // ---- 全局裸下标/变量名保护（这行必须在行级处理之前）----
        // 捕获纯拉丁字母组成的下划线变量名，如 MED_TYPE_LMM1_Text_Elite_Technical
        // 以及大写开头的形式 MED_TYPE_LMM1 等。这会把整段变量名挡住，
        // 阻止下游 Regex 把 _TYPE_ / _LMM1_ 当作数学下标拆开。
        markdown = Regex.Replace(markdown,
            @"(?<!\x01)\b(?:[A-Za-z][A-Za-z0-9]*(?:_[A-Za-z0-9]+){2,}|[A-Z][A-Z0-9]*(?:_[A-Z0-9]+)+)\b(?!\x01)",
            m => { var k = $"\x02ID_{idx++}\x02"; saved[k] = m.Value; return k; });

        // 按段落、按行处理，整段判断是否数学表达式，并逐行提取行内数学
        var paragraphs = markdown.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.None);
        // Paragraphs are rejoined with "\n\n" and lines with "\n", so CRLF breaks in the input
        // come out as LF.
        var resultParagraphs = new System.Collections.Generic.List<string>();

        foreach (var paragraph in paragraphs)
        {
            // Whitespace-only pieces are kept so the paragraph count and spacing survive the join.
            if (string.IsNullOrWhiteSpace(paragraph))
            {
                resultParagraphs.Add(paragraph);
                continue;
            }

            // A display block is only produced for single-line paragraphs; multi-line paragraphs
            // always go through inline wrapping.
            var lines = paragraph.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            // 单行段落且整行是数学 → $$...$$
            if (lines.Length == 1 && IsDisplayMath(lines[0]))
            {
                // The trimmed line is placed between $$ lines, so any placeholders inside it are
                // still restored afterwards.
                resultParagraphs.Add("$$\n" + lines[0].Trim() + "\n$$");
                continue;
            }

            // 逐行做行内数学替换
            var resultLines = new System.Collections.Generic.List<string>();
            foreach (var line in lines)
            {
                resultLines.Add(WrapInlineMath(line));
            }
            resultParagraphs.Add(string.Join("\n", resultLines));
        }

        markdown = string.Join("\n\n", resultParagraphs);

        var result = markdown;
        // Every placeholder is swapped back to its saved text; a key that no longer appears in the
        // result is simply not found.
        foreach (var kv in saved)
            result = result.Replace(kv.Key, kv.Value);

        return result;
    }

    /// <summary>判断一行文本是否为纯数学公式行（整行）</summary>
    private static bool IsDisplayMath(string line)
    {
        var trimmed = line.Trim();
        // Lines shorter than 15 characters after trimming are never treated as display math.
        if (trimmed.Length < 15) return false;

        // 排除标题/列表/代码标记
        if (Regex.IsMatch(trimmed, @"^(#|>|[-*]\s|\d+\.\s|[-*_]{3,})")) return false;

        // 排除含大量中文字符的行（中文句子不应是块级数学）
        var chineseCount = Regex.Matches(trimmed, @"[\u4e00-\u9fff]").Count;
        // Rejects a line when CJK characters exceed 15% of its length, e.g. more than 3 in a
        // 20-character line.
        if (chineseCount > trimmed.Length * 0.15) return false;

        // 含 LaTeX 命令
        if (Regex.IsMatch(trimmed, LaTeXCmd)) return true;

        // 结构特征：下标 + 公式=... 、多个运算符等
        if (HasComplexStructure(trimmed)) return true;

        // Reached when the line has no known command and scores below 3.
        return false;
    }

    /// <summary>判断文本是否包含复杂数学结构特征</summary>
    private static bool HasComplexStructure(string t)
    {
        int score = 0;
        // Scores features additively and needs 3. For "f(x) = x^{2} + 1": the function definition
        // adds 2, the braced superscript adds 1 and the operators add 1, giving 4, so it counts as
        // complex.
        if (Regex.IsMatch(t, @"[a-zA-Z]_\{[a-zA-Z0-9]+\}")) score++;
        if (Regex.IsMatch(t, @"[a-zA-Z]\^\{[a-zA-Z0-9]+\}")) score++;
        if (Regex.IsMatch(t, @"\b[a-zA-Z]\s*\([^)]+\)\s*=")) score += 2;
        if (Regex.IsMatch(t, @"[+\-*/·×÷=]")) score++;
        return score >= 3;
    }

    /// <summary>为行内的散落数学符号/LaTeX 命令添加 $...$ 包裹</summary>
    private static string WrapInlineMath(string line)
    {
        // Blank lines and structural lines are returned as-is without any wrapping.
        if (string.IsNullOrWhiteSpace(line)) return line;

        // 跳过标题/列表/引用/代码块等结构性行
        if (Regex.IsMatch(line, @"^\s*(#{1,6}\s|>\s|[-*]\s{1,2}|\d+\.\s|```)")) return line;

        // The steps run in a fixed order: constructs wrapped early get a $ in front, and the later
        // lookbehinds skip matches directly preceded by $.
        var result = line;

        // 1. LaTeX 字体命令（\mathbf{x}, \text{LMM}）→ 整体包 $
        result = Regex.Replace(result,
            @"((?:\\mathbf|\\mathrm|\\mathbb|\\mathcal|\\mathit|\\mathsf|\\mathtt|\\boldsymbol|\\text)\{[^}]+\})",
            m => $"${m.Value}$");

        // 2. \frac, \sqrt, \binom 结构命令 → 整体包 $
        result = Regex.Replace(result,
            @"(\\frac\{[^}]+\}\{[^}]+\}|\\sqrt(?:\[[^\]]+\])?\{[^}]+\}|\\binom\{[^}]+\}\{[^}]+\})",
            m => $"${m.Value}$");

        // 3. 独立 \命令（alpha, beta, gamma, ...） → 包 $
        //    排除已经在 $...$ 内部的
        result = Regex.Replace(result,
            @"(?<!\$)(\\[a-zA-Z]+)(_[a-zA-Z0-9]+|_\{[^}]+\}|\^\{[^}]+\}|\([^)]*\))*(?!\$)",
            m => $"${m.Value}$");

        // 4. 带特殊字符的变量链（x_{ij}, A_{max}, P_{adj} 等） → 包 $
        result = Regex.Replace(result,
            @"(?<!\$)([a-zA-Z])(_\{(?:[^}]|\\text\{[^}]+\})+\}|\^\{[^}]+\})(_\{(?:[^}]|\\text\{[^}]+\})+\}|\^\{[^}]+\})?(?!\$)",
            m => $"${m.Value}$");

        // 5. 单字母 + 多字符下标（w_lmm 等）→ 包 $ 并补全花括号
        result = Regex.Replace(result,
            @"(?<!\$)(?<![a-zA-Z])([a-zA-Z])_([a-zA-Z][a-zA-Z0-9]+)(?![a-zA-Z0-9])(?!\$)",
            m => $"${m.Groups[1].Value}_{{{m.Groups[2].Value}}}$");

        // 单字母+单字符下标：x_i, x_2 等
        result = Regex.Replace(result,
            @"(?<!\$)(?<![a-zA-Z])([a-zA-Z])_([a-zA-Z0-9])(?![a-zA-Z0-9])(?!\$)",
            m => $"${m.Value}$");

        // 纯上标：x^2, y^n → 包 $
        result = Regex.Replace(result,
            @"(?<!\$)(?<![a-zA-Z])([a-zA-Z])\^([a-zA-Z0-9]+)(?!\$)",
            m => $"${m.Value}$");

        // 星号上标：w^* 等（AI 常用来表示最优解/转置）
        result = Regex.Replace(result,
            @"(?<!\$)([a-zA-Z])\^\\?\*(?!\$)",
            m => $"${m.Value}$");

        // 6. 整个含运算符号（= + - * / · × ÷）且无中文的数学式子 → 包 $
        result = Regex.Replace(result,
            @"(?<!\$)([a-zA-Z\\]_\{?[a-zA-Z0-9]+\}?\s*[+\-*/·×÷=<>]\s*[a-zA-Z\\_{}^][^，。；\n]{6,80}?)(?=[，。；\n]|$)",
            m =>
            {
                // Candidate expressions containing CJK characters, or with fewer than two math
                // symbols, are returned unwrapped.
                var expr = m.Groups[1].Value;
                if (Regex.IsMatch(expr, @"[\u4e00-\u9fff]")) return expr;
                if (Regex.Matches(expr, @"[_^=+\-*/·×÷\\]").Count >= 2)
                    return $"${expr}$";
                return expr;
            });

        // 迭代合并分裂的 $ 块
        for (int iter = 0; iter < 5; iter++)
        {
            // Each pass merges neighbouring $ spans. "$a$ + $b$" becomes "$a + b$", and "$X_n$$Y$"
            // becomes "$X_n Y$" because "$$" in the replacement is a literal dollar sign. The loop
            // stops after five passes or when a pass changes nothing.
            var old = result;
            // $X_n$$Y$ → $X_n Y$
            result = Regex.Replace(result, @"\$([^$]+)\$\$([^$]+)\$", "$$$1 $2$");
            // $A$ + $B$ → $A + B$
            result = Regex.Replace(result,
                @"\$([^$]+)\$\s*([+\-=·×→⇒↔⇔<≤>≥≠≈±∈⊂⊆∪∩∧∨⊕⊗⋅\*/\\])\s*\$([^$]+)\$",
                m => "$" + m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value + "$");
            // $A$, $B$ → $A, B$
            result = Regex.Replace(result, @"\$([^$]+)\$\s*([,，、;；])\s*\$([^$]+)\$",
                m => "$" + m.Groups[1].Value + m.Groups[2].Value + " " + m.Groups[3].Value + "$");
            // No change means no further adjacent spans can merge, so further passes are skipped.
            if (result == old) break;
        }

        // $内部下标变量修复：$w_lmm$ → $w_{lmm}$
        result = Regex.Replace(result,
            @"(\$[^$]*?)([a-zA-Z\\])_([a-zA-Z][a-zA-Z0-9]+)([^$]*?\$)",
            m => m.Groups[1].Value + m.Groups[2].Value + "_{" + m.Groups[3].Value + "}" + m.Groups[4].Value);

        // After the loop, one more pass braces multi-letter subscripts inside $ spans, so
        // "$w_lmm$" becomes "$w_{lmm}$"; the returned line may hold several separate $ spans.
        return result;
    }
}
