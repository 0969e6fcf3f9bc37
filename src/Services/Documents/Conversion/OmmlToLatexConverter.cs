using System.Text;
using DocumentFormat.OpenXml;

namespace AcademicPaperAssistant.Services.Documents.Conversion;

/// <summary>
/// Converts Word's OMML math elements (the &lt;m:oMath&gt; subtree found in .docx) into
/// a LaTeX source string for the assembled paper.
/// Pure string/element walk.
/// </summary>
public static class OmmlToLatexConverter
{
    // Common math symbols OMML encodes as text runs (e.g. "α") -> LaTeX commands.
    private static readonly Dictionary<char, string> Symbols = new()
    {
        ['α'] = "\\alpha",   ['β'] = "\\beta",    ['γ'] = "\\gamma",   ['δ'] = "\\delta",
        ['ε'] = "\\epsilon", ['ζ'] = "\\zeta",    ['η'] = "\\eta",     ['θ'] = "\\theta",
        ['ι'] = "\\iota",    ['κ'] = "\\kappa",   ['λ'] = "\\lambda",  ['μ'] = "\\mu",
        ['ν'] = "\\nu",      ['ξ'] = "\\xi",      ['π'] = "\\pi",      ['ρ'] = "\\rho",
        ['σ'] = "\\sigma",   ['τ'] = "\\tau",     ['υ'] = "\\upsilon", ['φ'] = "\\phi",
        ['χ'] = "\\chi",     ['ψ'] = "\\psi",     ['ω'] = "\\omega",
        ['Γ'] = "\\Gamma",   ['Δ'] = "\\Delta",   ['Θ'] = "\\Theta",   ['Λ'] = "\\Lambda",
        ['Ξ'] = "\\Xi",      ['Π'] = "\\Pi",      ['Σ'] = "\\Sigma",   ['Φ'] = "\\Phi",
        ['Ψ'] = "\\Psi",     ['Ω'] = "\\Omega",
        ['∑'] = "\\sum",     ['∏'] = "\\prod",    ['∫'] = "\\int",     ['∞'] = "\\infty",
        ['≤'] = "\\le",      ['≥'] = "\\ge",      ['≠'] = "\\ne",      ['≈'] = "\\approx",
        ['×'] = "\\times",   ['÷'] = "\\div",     ['±'] = "\\pm",      ['→'] = "\\to",
        ['∈'] = "\\in",      ['∂'] = "\\partial", ['∇'] = "\\nabla",
    };

    /// <summary>Convert one oMath / oMathPara element into a LaTeX expression string.</summary>
    public static string Convert(OpenXmlElement? omml)
    {
        // A null element yields "" rather than throwing.
        if (omml is null) return "";
        var sb = new StringBuilder();
        Walk(omml, sb);
        // Trim removes only outer whitespace, such as the space after an n-ary operator.
        return sb.ToString().Trim();
    }

    private static void Walk(OpenXmlElement el, StringBuilder sb)
    {
        // Matching uses LocalName only, so the namespace prefix plays no part in choosing a case.
        foreach (var child in el.ChildElements)
        {
            switch (child.LocalName)
            {
                case "f":   // fraction  (num/den)
                    sb.Append("\\frac{");
                    WalkChild(child, "num", sb);
                    sb.Append("}{");
                    WalkChild(child, "den", sb);
                    sb.Append('}');
                    break;

                case "sSup":  // superscript
                    // Bracing the base keeps the script attached to all of it: base "ab" with sup
                    // "2" becomes {ab}^{2}, not ab^2.
                    sb.Append('{');
                    WalkChild(child, "e", sb);
                    sb.Append("}^{");
                    WalkChild(child, "sup", sb);
                    sb.Append('}');
                    break;

                case "sSub":  // subscript
                    sb.Append('{');
                    WalkChild(child, "e", sb);
                    sb.Append("}_{");
                    WalkChild(child, "sub", sb);
                    sb.Append('}');
                    break;

                case "sSubSup":  // combined sub + sup
                    sb.Append('{');
                    WalkChild(child, "e", sb);
                    sb.Append("}_{");
                    WalkChild(child, "sub", sb);
                    sb.Append("}^{");
                    WalkChild(child, "sup", sb);
                    sb.Append('}');
                    break;

                case "rad":  // radical / \sqrt
                {
                    // A non-empty degree goes in brackets, e.g. \sqrt[3]{x}; an empty (hidden) one
                    // gives a square root.
                    var deg = new StringBuilder();
                    WalkChild(child, "deg", deg);
                    sb.Append(deg.Length > 0 ? $"\\sqrt[{deg}]{{" : "\\sqrt{");
                    WalkChild(child, "e", sb);
                    sb.Append('}');
                    break;
                }

                case "d":    // delimiter  (used for parens/brackets around expressions)
                {
                    // begChr, endChr and sepChr are read from this element's own dPr; when one is
                    // missing it is the OMML default, (, ) or |. An empty begChr or endChr is no fence.
                    string Chr(string name, string fallback) => child.ChildElements.FirstOrDefault(c => c.LocalName == "dPr")
                        ?.ChildElements.FirstOrDefault(d => d.LocalName == name)
                        ?.GetAttributes().FirstOrDefault(a => a.LocalName == "val").Value ?? fallback;
                    static string Fence(string c) => c switch
                    {
                        "" => ".", "{" => "\\{", "}" => "\\}", "‖" => "\\|", "⟨" or "〈" => "\\langle", "⟩" or "〉" => "\\rangle",
                        "⌊" => "\\lfloor", "⌋" => "\\rfloor", "⌈" => "\\lceil", "⌉" => "\\rceil", _ => c,
                    };
                    sb.Append("\\left").Append(Fence(Chr("begChr", "(")));
                    // Each e is one argument; the arguments are joined by the separator.
                    var args = child.ChildElements.Where(c => c.LocalName == "e").ToList();
                    for (var i = 0; i < args.Count; i++)
                    {
                        if (i > 0) sb.Append(MapSymbols(Chr("sepChr", "|")));
                        Walk(args[i], sb);
                    }
                    sb.Append("\\right").Append(Fence(Chr("endChr", ")")));
                    break;
                }

                case "nary":  // summation/product/integral "n-ary"
                {
                    // The chr is read from this element's own naryPr. When there is none, the
                    // operator is the OMML default, ∫.
                    var chr = child.ChildElements.FirstOrDefault(c => c.LocalName == "naryPr")
                        ?.ChildElements.FirstOrDefault(d => d.LocalName == "chr")
                        ?.GetAttributes().FirstOrDefault(a => a.LocalName == "val").Value
                        ?? "∫";
                    // Only the first character of the val is looked up. An empty val gives '\0',
                    // which is not in Symbols, so it falls back to \sum, as any unmapped character
                    // does.
                    sb.Append(Symbols.TryGetValue(chr.FirstOrDefault(), out var op) ? op : "\\sum");
                    // The limits follow as _{sub} and ^{sup}; empty (hidden) ones are left out.
                    foreach (var (part, mark) in new[] { ("sub", "_{"), ("sup", "^{") })
                    {
                        var lim = new StringBuilder();
                        WalkChild(child, part, lim);
                        if (lim.Length > 0) sb.Append(mark).Append(lim).Append('}');
                    }
                    sb.Append(' ');
                    WalkChild(child, "e", sb);
                    break;
                }

                case "m":    // matrix
                    sb.Append("\\begin{matrix}");
                    foreach (var mr in child.ChildElements.Where(c => c.LocalName == "mr"))
                    {
                        // Each e under an mr is one cell. Cells are joined by " & " and every row,
                        // including the last, ends with " \\ ".
                        var rows = mr.ChildElements.Where(c => c.LocalName == "e").ToList();
                        for (var i = 0; i < rows.Count; i++)
                        {
                            if (i > 0) sb.Append(" & ");
                            Walk(rows[i], sb);
                        }
                        sb.Append(" \\\\ ");
                    }
                    sb.Append("\\end{matrix}");
                    break;

                case "eqArr":  // aligned equations
                    sb.Append("\\begin{aligned}");
                    foreach (var e in child.ChildElements.Where(c => c.LocalName == "e"))
                    {
                        Walk(e, sb);
                        sb.Append(" \\\\ ");
                    }
                    sb.Append("\\end{aligned}");
                    break;

                case "func":  // \operatorname{...} / trig etc.
                    WalkChild(child, "fName", sb);
                    WalkChild(child, "e", sb);
                    break;

                case "limLow":  // limit placed below an operator (e.g. \lim_{x \to \infty})
                    sb.Append("\\underset{");
                    WalkChild(child, "lim", sb);
                    sb.Append("}{");
                    WalkChild(child, "e", sb);
                    sb.Append('}');
                    break;

                case "limUpp":  // limit placed above
                    sb.Append("\\overset{");
                    WalkChild(child, "lim", sb);
                    sb.Append("}{");
                    WalkChild(child, "e", sb);
                    sb.Append('}');
                    break;

                case "acc":  // accent (hat/bar/tilde/dot)
                {
                    var a = child.Descendants().FirstOrDefault(d => d.LocalName == "chr")
                        ?.GetAttributes().FirstOrDefault(x => x.LocalName == "val").Value ?? "";
                    // A missing or unlisted accent character falls back to \hat, so every accent
                    // still wraps its base in braces.
                    sb.Append(a switch { "⃗" => "\\vec{", "˙" => "\\dot{", "¨" => "\\ddot{", "˜" => "\\tilde{", _ => "\\hat{" });
                    WalkChild(child, "e", sb);
                    sb.Append('}');
                    break;
                }

                case "bar":  // overline / underline
                    sb.Append("\\overline{");
                    WalkChild(child, "e", sb);
                    sb.Append('}');
                    break;

                case "groupChr":  // grouped character — usually an under/over brace annotation
                {
                    var under = child.Descendants().Any(d => d.LocalName == "chr"
                        && d.GetAttributes().Any(a => a.LocalName == "val" && a.Value == "⏟"));
                    sb.Append(under ? "\\underbrace{" : "\\overbrace{");
                    WalkChild(child, "e", sb);
                    sb.Append('}');
                    break;
                }

                case "box":  // boxed expression
                // Both box kinds map to \boxed.
                case "borderBox":
                    sb.Append("\\boxed{");
                    WalkChild(child, "e", sb);
                    sb.Append('}');
                    break;

                case "r":    // run — plain math text inside an otherwise-textual <r>
                    // Only t descendants produce output, so run properties under the r add
                    // nothing.
                    foreach (var t in child.Descendants().Where(d => d.LocalName == "t"))
                        sb.Append(MapSymbols(t.InnerText));
                    break;

                case "t":    // bare math text
                    sb.Append(MapSymbols(child.InnerText));
                    break;

                // Unlisted elements are walked recursively, so their text still reaches the output
                // in document order.
                default:
                    // mPr/ctrlPr (formatting), oMath wrappers etc. — recurse.
                    Walk(child, sb);
                    break;
            }
        }
    }

    /// <summary>
    /// Only the first child with that local name is walked. If it is missing, nothing is appended,
    /// so fractions can end up with an empty brace pair, e.g. \frac{a}{}.
    /// </summary>
    private static void WalkChild(OpenXmlElement parent, string name, StringBuilder sb)
    {
        var child = parent.ChildElements.FirstOrDefault(c => c.LocalName == name);
        if (child != null) Walk(child, sb);
    }

    private static string MapSymbols(string text)
    {
        // Null or empty text maps to "".
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            // Symbol lookup runs before escaping, so mapped commands are appended unescaped. The space
            // after each ends the command name, so "αx" gives \alpha x rather than the unknown \alphax.
            if (Symbols.TryGetValue(ch, out var cmd)) { sb.Append(cmd).Append(' '); }
            else if (ch is '#' or '$' or '%' or '&' or '\\' or '^' or '_' or '{' or '}' or '~')
                sb.Append('\\').Append(ch);   // escape regular chars that are LaTeX specials inside math
            else sb.Append(ch);
        }
        return sb.ToString();
    }
}
