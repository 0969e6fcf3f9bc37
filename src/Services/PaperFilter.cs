/*
 * Classifies and screens paragraph text from a paper using prefix checks, regular expressions and
 * keyword scores. DetectParagraphType labels text as Abstract, Keywords, References, Caption or
 * Normal. IsSkippableContent reuses that label so Abstract, Keywords and References text is never
 * skipped, then applies its skip rules in order. IsCodeParagraph scores text against code and
 * pseudocode keyword lists and punctuation density, and IsCodeRelatedComment looks for
 * code-related phrases in comment text. Every method is static and keeps no state between calls.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 论文内容过滤器
    /// 根据规则过滤不需要的内容段落
    /// </summary>
    public static class PaperFilter
    {
        /// <summary>
        /// 检测段落类型（从内容判断）
        /// </summary>
        public static string DetectParagraphType(string text)
        {
            // Null, empty or whitespace-only text gets the Normal label instead of throwing.
            if (string.IsNullOrWhiteSpace(text))
                return "Normal";

            // Checks run top down and the first match wins. Spaces are removed only for the
            // Chinese prefixes, so a spaced heading such as "摘 要" still matches. The English
            // prefixes are case-sensitive and match only the capitalizations listed.
            string trimmed = text.Trim();

            // 检测摘要（忽略字间空格）
            if (trimmed.Replace(" ", "").StartsWith("摘要") || trimmed.StartsWith("Abstract") || trimmed.StartsWith("ABSTRACT"))
                return "Abstract";

            // 检测关键词（忽略字间空格）
            if (trimmed.Replace(" ", "").StartsWith("关键词") || trimmed.Replace(" ", "").StartsWith("关键字") ||
                trimmed.StartsWith("Keywords") || trimmed.StartsWith("KEYWORDS"))
                return "Keywords";

            // 检测参考文献
            if (Regex.IsMatch(trimmed, @"^\[\d+\]"))
                return "References";

            // 检测图注
            if (ParagraphAnalyzer.DetectCaptionKind(trimmed) != ParagraphAnalyzer.CaptionKind.None)
                return "Caption";

            // Text that matches no rule, including body text and headings, falls through to
            // Normal.
            return "Normal";
        }

        /// <summary>
        /// 检查段落是否应该被过滤
        /// </summary>
        public static bool IsSkippableContent(string text, out string paragraphType)
        {
            // The out value is set before the blank check, so blank text returns true with the
            // type Normal.
            paragraphType = "Normal";

            if (string.IsNullOrWhiteSpace(text))
                return true;

            // DetectParagraphType is given the untrimmed text but trims it itself, so its label
            // agrees with this trimmed copy.
            string trimmed = text.Trim();

            // 检测段落类型
            paragraphType = DetectParagraphType(text);

            // 摘要、关键词、参考文献不过滤
            if (paragraphType == "Abstract" || paragraphType == "Keywords" || paragraphType == "References")
                return false;

            // 短段落（少于5个字符）且不是章节标题格式 -> 过滤
            if (trimmed.Length < 5)
            {
                // 不是章节标题格式，可以过滤
                if (!Regex.IsMatch(trimmed, @"^\d+\s+[\u4e00-\u9fa5]+") &&
                    !Regex.IsMatch(trimmed, @"^\d+\.[\d.]*\s+[\u4e00-\u9fa5]+") &&
                    !Regex.IsMatch(trimmed, @"^[一二三四五六七八九十]+[、.][\u4e00-\u9fa5]+"))
                {
                    // Text under five characters is skipped unless it looks like a numbered
                    // heading. For example, "1 引言" (4 characters) matches the first pattern and
                    // goes on to the remaining rules, while a lone "图" is skipped here.
                    return true;
                }
            }

            // 1. 过滤空白或只有符号的行
            if (Regex.IsMatch(trimmed, @"^[-=_*•·─━]{5,}$"))
                return true;

            // Lines made only of three or more vertical bar characters are treated as table or
            // border residue.
            if (Regex.IsMatch(trimmed, @"^[│|║]{3,}$"))
                return true;

            // 2. 过滤目录
            if (Regex.IsMatch(trimmed, @"^目\s*录$"))
                return true;

            if (Regex.IsMatch(trimmed, @"^Contents$"))
                return true;

            // Table-of-contents entries are text, then ten or more dots, then a page number, as in
            // "第一章 绪论..........3".
            if (Regex.IsMatch(trimmed, @"^[\u4e00-\u9fa5a-zA-Z0-9\s]+\.{10,}\s*\d+$"))
                return true;

            if (Regex.IsMatch(trimmed, @"^\d+\s+[\u4e00-\u9fa5]+\.{10,}\s*\d+$"))
                return true;

            // 3. 过滤页眉页脚
            if (Regex.IsMatch(trimmed, @"^(第|Page|页)\s*\d+\s*(页|Page|of)"))
                return true;

            // These are substring checks, so any paragraph containing one of these words is
            // skipped wherever the word appears.
            if (trimmed.Contains("页码") || trimmed.Contains("页眉") || trimmed.Contains("页脚"))
                return true;

            // 4. 过滤生成时间
            if (Regex.IsMatch(trimmed, @"^(生成时间|生成日期|创建时间|Printed|Generated)[:：]"))
                return true;

            // Any text that starts with a four-digit year followed by month and day, separated by
            // - or /, is skipped whatever follows it.
            if (Regex.IsMatch(trimmed, @"^\d{4}[-/]\d{1,2}[-/]\d{1,2}"))
                return true;

            // 5. 过滤版权声明
            if (trimmed.Contains("版权所有") || trimmed.Contains("Copyright") ||
                trimmed.Contains("保留所有权利") || trimmed.Contains("All rights reserved"))
                return true;

            // 6. 过滤作者信息
            if (Regex.IsMatch(trimmed, @"^(作者|Author|单位|Affiliation|通信作者|Corresponding|姓\s*名|指导教师|指导老[帅师]|专业|学院)[:：]"))
                return true;

            // 7. 过滤 DOI、ISSN 等
            if (Regex.IsMatch(trimmed, @"^(DOI|ISBN|ISSN)[:：]"))
                return true;

            // 8. 过滤页码
            if (Regex.IsMatch(trimmed, @"^\(\d+\)$"))
                return true;

            // 9. 过滤单独的编号
            if (Regex.IsMatch(trimmed, @"^\[\d+\]$"))
                return true;

            // 10. 感谢语（论文本身）
            if ((trimmed.StartsWith("感谢") || trimmed.StartsWith("致谢") ||
                 trimmed.StartsWith("声明") || trimmed.StartsWith("Statement") ||
                 trimmed.Contains("Acknowledgement")) && trimmed.Length < 50)
                return true;

            // Text reaching here passes every rule and is kept. Acknowledgement-style openings
            // count as skippable only under 50 characters, so a full-length acknowledgement
            // paragraph ends up here.
            return false;
        }

        /// <summary>
        /// 检查段落是否是代码块
        /// </summary>
        public static bool IsCodeParagraph(string text)
        {
            // Blank text is never treated as code.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Each keyword found anywhere in the text adds 2 points once, however often it occurs.
            // Matching is case-sensitive substring search, so short entries like "{", "null" or
            // "--" also score inside ordinary prose.
            var codeKeywords = new[]
            {
                "public ", "private ", "protected ", "static ", "void ", "class ", "interface ",
                "function ", "def ", "return ", "import ", "using ", "namespace ",
                "if (", "else {", "for (", "while (", "switch (", "case ",
                "try {", "catch (", "finally {", "throw ",
                "int ", "bool ", "float ", "double ", "var ", "let ", "const ",
                "null", "true", "false", "#include", "#define", "#ifdef",
                "Console.", "System.", "Math.", "->", "=>", "::", "++", "--",
                "+=", "-=", "//", "///", "/*", "*/", "&&", "||", "!=", "<=", ">=",
                "{", "}", "();", "[];"
            };

            // These entries add to the same score as the code keywords, so three hits here reach 6
            // points on their own.
            var pseudoCodeKeywords = new[]
            {
                "输入", "输出", "循环", "判断", "调用", "返回", "BEGIN", "END", "INPUT", "OUTPUT",
                "WHILE", "FOR", "IF", "THEN", "ELSE", "PROCEDURE", "FUNCTION",
                "CALL", "RETURN"
            };

            int codeScore = 0;

            foreach (var keyword in codeKeywords)
            {
                if (text.Contains(keyword))
                {
                    codeScore += 2;
                }
            }

            foreach (var keyword in pseudoCodeKeywords)
            {
                if (text.Contains(keyword))
                {
                    codeScore += 2;
                }
            }

            // A leading four-space or tab indent adds a single point.
            if (text.StartsWith("    ") || text.StartsWith("\t"))
                codeScore += 1;

            int braceCount = text.Count(c => c == '{' || c == '}' || c == '(' || c == ')' || c == ';' || c == '[' || c == ']');
            // More than 5% bracket, parenthesis or semicolon characters adds 3 points. A
            // 40-character line needs at least 3 such characters, since 3 > 2.0.
            if (braceCount > text.Length * 0.05)
                codeScore += 3;

            if (text.TrimEnd().EndsWith(";") || text.TrimEnd().EndsWith("{") || text.TrimEnd().EndsWith("}"))
                codeScore += 2;

            // Worked example: "return x;" scores 2 for "return ". It scores 3 for density, since 1
            // symbol is more than 9 × 0.05 = 0.45. The trailing ";" adds 2, for a total of 7, so
            // it is code.
            return codeScore >= 5;
        }

        /// <summary>
        /// 检查批注是否与代码相关
        /// </summary>
        public static bool IsCodeRelatedComment(string comment)
        {
            // A blank comment is never considered code-related.
            if (string.IsNullOrWhiteSpace(comment))
                return false;

            var codeRelatedKeywords = new[]
            {
                "代码片段", "代码行", "单行代码", "代码块", "程序代码", "伪代码", "源代码",
                "代码应", "代码置于", "代码放入", "孤立的代码", "插入代码", "展示代码",
                "该段落仅为", "仅为单行", "不具备完整的论述", "不具备论述功能",
                "无法进行有效的学术评审", "置于代码块", "置于附录", "破坏了行文",
                "破坏行文的连贯", "未经解释的代码"
            };

            // Returns true as soon as any phrase appears as a substring. The phrases are Chinese
            // wording about code snippets, code placement and unexplained code.
            foreach (var keyword in codeRelatedKeywords)
            {
                if (comment.Contains(keyword))
                    return true;
            }

            return false;
        }
    }
}
