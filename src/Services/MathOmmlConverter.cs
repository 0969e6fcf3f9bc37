/*
 * Converts formulas in two steps, each a tree walk. PreprocessLatex hands LaTeX to LatexParser, a
 * recursive-descent parser whose methods all advance one shared cursor: ParseUntil reads atoms,
 * ParseAtom and ParseCommand build each one, ParseScripts attaches ^ and _, and ParseEnvironment
 * re-enters ParseUntil with "&" as its stop to collect table cells. The output is MathML markup
 * with no <math> root. MathMLToOmml parses MathML as XML and wraps the converted children of its
 * root in one m:oMath. Convert dispatches on element local name and recurses through Arg and
 * ConvertChildren, folding big operators and their scripts into m:nary.
 */
using System.Text;
using System.Xml.Linq;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 公式转换：LaTeX → MathML（内置的简易解析，供没有 MathJax 时兜底）和 MathML → OMML（Word 公式）。
/// MathMLToOmml returns one &lt;m:oMath&gt; element with its namespace declared, the form
/// WordFormulaReplacementService and MathFormulaService read.
/// </summary>
public static class MathOmmlConverter
{
    /// <summary>
    /// Namespace of every OMML element and attribute built below; declared with prefix m on the
    /// root.
    /// </summary>
    private static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    #region LaTeX → MathML

    /// <summary>
    /// Commands that become identifiers (&lt;mi&gt;), such as Greek letters and constants.
    /// </summary>
    private static readonly Dictionary<string, string> Symbols = new()
    {
        ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["epsilon"] = "ϵ", ["varepsilon"] = "ε",
        ["zeta"] = "ζ", ["eta"] = "η", ["theta"] = "θ", ["vartheta"] = "ϑ", ["iota"] = "ι", ["kappa"] = "κ",
        ["lambda"] = "λ", ["mu"] = "μ", ["nu"] = "ν", ["xi"] = "ξ", ["pi"] = "π", ["rho"] = "ρ", ["sigma"] = "σ",
        ["tau"] = "τ", ["upsilon"] = "υ", ["phi"] = "ϕ", ["varphi"] = "φ", ["chi"] = "χ", ["psi"] = "ψ", ["omega"] = "ω",
        ["Gamma"] = "Γ", ["Delta"] = "Δ", ["Theta"] = "Θ", ["Lambda"] = "Λ", ["Xi"] = "Ξ", ["Pi"] = "Π",
        ["Sigma"] = "Σ", ["Upsilon"] = "Υ", ["Phi"] = "Φ", ["Psi"] = "Ψ", ["Omega"] = "Ω",
        ["infty"] = "∞", ["partial"] = "∂", ["nabla"] = "∇", ["emptyset"] = "∅", ["varnothing"] = "∅",
        ["ell"] = "ℓ", ["hbar"] = "ℏ", ["Re"] = "ℜ", ["Im"] = "ℑ", ["aleph"] = "ℵ",
    };

    /// <summary>
    /// Commands that become &lt;mo&gt;; the one-character keys cover escapes like \{ and \%,
    /// because PeekCommand returns two characters for a backslash and a non-letter. \left and
    /// \right also look up their delimiters here.
    /// </summary>
    private static readonly Dictionary<string, string> Operators = new()
    {
        ["cdot"] = "⋅", ["times"] = "×", ["div"] = "÷", ["pm"] = "±", ["mp"] = "∓", ["ast"] = "∗",
        ["leq"] = "≤", ["le"] = "≤", ["geq"] = "≥", ["ge"] = "≥", ["neq"] = "≠", ["ne"] = "≠", ["approx"] = "≈",
        ["equiv"] = "≡", ["sim"] = "∼", ["simeq"] = "≃", ["propto"] = "∝", ["ll"] = "≪", ["gg"] = "≫",
        ["in"] = "∈", ["notin"] = "∉", ["ni"] = "∋", ["subset"] = "⊂", ["supset"] = "⊃", ["subseteq"] = "⊆",
        ["supseteq"] = "⊇", ["cup"] = "∪", ["cap"] = "∩", ["setminus"] = "∖", ["wedge"] = "∧", ["land"] = "∧",
        ["vee"] = "∨", ["lor"] = "∨", ["neg"] = "¬", ["forall"] = "∀", ["exists"] = "∃", ["oplus"] = "⊕", ["otimes"] = "⊗",
        ["to"] = "→", ["rightarrow"] = "→", ["leftarrow"] = "←", ["Rightarrow"] = "⇒", ["Leftarrow"] = "⇐",
        ["leftrightarrow"] = "↔", ["Leftrightarrow"] = "⇔", ["longrightarrow"] = "⟶", ["Longrightarrow"] = "⟹",
        ["mapsto"] = "↦", ["iff"] = "⟺", ["therefore"] = "∴", ["because"] = "∵", ["circ"] = "∘", ["bullet"] = "∙",
        ["ldots"] = "…", ["cdots"] = "⋯", ["vdots"] = "⋮", ["ddots"] = "⋱", ["dots"] = "…",
        ["langle"] = "⟨", ["rangle"] = "⟩", ["lfloor"] = "⌊", ["rfloor"] = "⌋", ["lceil"] = "⌈", ["rceil"] = "⌉",
        ["mid"] = "∣", ["parallel"] = "∥", ["perp"] = "⊥", ["angle"] = "∠", ["prime"] = "′",
        ["{"] = "{", ["}"] = "}", ["|"] = "‖", ["%"] = "%", ["$"] = "$", ["#"] = "#", ["&"] = "&", ["_"] = "_",
    };

    /// <summary>
    /// Emitted as plain &lt;mo&gt;; IsNary recognises the same characters, which is how the OMML
    /// step turns them into m:nary.
    /// </summary>
    private static readonly Dictionary<string, string> BigOperators = new()
    {
        ["sum"] = "∑", ["prod"] = "∏", ["coprod"] = "∐", ["int"] = "∫", ["iint"] = "∬", ["iiint"] = "∭",
        ["oint"] = "∮", ["bigcup"] = "⋃", ["bigcap"] = "⋂",
    };

    /// <summary>
    /// Emitted as upright identifiers spelled by their name, e.g. \sin gives &lt;mi
    /// mathvariant="normal"&gt;sin&lt;/mi&gt;.
    /// </summary>
    private static readonly HashSet<string> Functions = new()
    {
        "sin", "cos", "tan", "cot", "sec", "csc", "arcsin", "arccos", "arctan", "sinh", "cosh", "tanh",
        "log", "ln", "lg", "exp", "lim", "max", "min", "sup", "inf", "det", "dim", "gcd", "hom", "ker", "arg", "Pr", "deg",
    };

    /// <summary>
    /// Accent marks placed in &lt;mover accent="true"&gt;; in OMML a one-character mark becomes
    /// m:acc, and ¯ becomes m:bar.
    /// </summary>
    private static readonly Dictionary<string, string> Accents = new()
    {
        ["hat"] = "^", ["widehat"] = "^", ["bar"] = "¯", ["overline"] = "¯", ["vec"] = "→", ["tilde"] = "~",
        ["widetilde"] = "~", ["dot"] = "˙", ["ddot"] = "¨", ["overrightarrow"] = "→",
    };

    /// <summary>
    /// LaTeX → MathML 片段（不带 &lt;math&gt; 根元素）。Handles groups, ^ and _, \frac, \sqrt, \left…\right,
    /// \text and font commands, accents, Greek letters and operators, and matrix-like environments.
    /// Unknown commands come out as their name in an &lt;mi&gt;.
    /// </summary>
    public static string PreprocessLatex(string latex)
    {
        // Null input parses as an empty string and gives "".
        var parser = new LatexParser(latex ?? "");
        // With no stop, parsing ends at the end of the input or at the first '}' not inside a
        // group; text after a stray top-level '}' is not read.
        return parser.ParseUntil(null);
    }

    private sealed class LatexParser
    {
        private readonly string _s;
        /// <summary>
        /// Shared cursor into _s; every method starts reading at it and leaves it past what it
        /// consumed.
        /// </summary>
        private int _pos;

        public LatexParser(string s)
        {
            // Whitespace is trimmed before the dollar signs, so "  $x$ " parses as "x"; only the
            // outer characters are removed.
            _s = s.Trim().Trim('$');
        }

        /// <summary>
        /// Escapes &lt;, &gt;, &amp;, " and ' so that text and symbols can go inside MathML
        /// elements.
        /// </summary>
        private static string Esc(string t) => System.Security.SecurityElement.Escape(t) ?? "";

        private void SkipSpace()
        {
            while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++;
        }

        /// <summary>Parses atoms until the end, a closing brace, or the given stop command.</summary>
        public string ParseUntil(string? stop)
        {
            var sb = new StringBuilder();
            while (true)
            {
                SkipSpace();
                // The '}' is not consumed here; ParseArgument or ParseEnvironment consumes it.
                if (_pos >= _s.Length || _s[_pos] == '}') break;
                // PeekCommand returns "" when the cursor is not on a backslash, so a command stop
                // only matches a command.
                if (stop != null && PeekCommand() == stop) break;
                // In a table, a cell ends at & or \\; ParseEnvironment consumes the separator.
                if (stop == "&" && (_s[_pos] == '&' || PeekCommand() == "\\\\")) break;
                var atom = ParseAtom();
                // Atoms that produce nothing (a bare &, \\, \left., \!) are skipped, and their
                // text is already consumed.
                if (atom == null) continue;
                // Every atom, including a group, can take its own scripts, e.g. {a}^2.
                sb.Append(ParseScripts(atom));
            }
            return sb.ToString();
        }

        private string PeekCommand()
        {
            // "" when the cursor is not on a backslash.
            if (_pos >= _s.Length || _s[_pos] != '\\') return "";
            // A backslash followed by a non-letter is a two-character command such as "\{", "\,"
            // or "\\".
            if (_pos + 1 < _s.Length && !char.IsLetter(_s[_pos + 1])) return _s.Substring(_pos, 2);
            int end = _pos + 1;
            while (end < _s.Length && char.IsLetter(_s[end])) end++;
            // Otherwise the command is the backslash and its run of letters, so "\alpha2" gives
            // "\alpha".
            return _s.Substring(_pos, end - _pos);
        }

        private string ParseScripts(string baseAtom)
        {
            // Each slot is filled at most once; in "x^2^3" the second ^ ends the loop and is read
            // as a separate atom.
            string? sub = null, sup = null;
            while (true)
            {
                SkipSpace();
                if (_pos >= _s.Length) break;
                char c = _s[_pos];
                if (c == '_' && sub == null) { _pos++; sub = ParseArgument(); }
                else if (c == '^' && sup == null) { _pos++; sup = ParseArgument(); }
                else if (c == '\'' && sup == null) { _pos++; sup = "<mo>′</mo>"; }
                else break;
            }
            // Child order base, subscript, superscript is what Convert expects for msubsup.
            if (sub != null && sup != null) return $"<msubsup>{baseAtom}{sub}{sup}</msubsup>";
            if (sub != null) return $"<msub>{baseAtom}{sub}</msub>";
            if (sup != null) return $"<msup>{baseAtom}{sup}</msup>";
            return baseAtom;
        }

        /// <summary>One argument: a braced group as an mrow, or a single atom.</summary>
        private string ParseArgument()
        {
            SkipSpace();
            // A braced group is parsed recursively and wrapped in one mrow, so it counts as a
            // single argument.
            if (_pos < _s.Length && _s[_pos] == '{')
            {
                _pos++;
                var inner = ParseUntil(null);
                // A missing closing brace at the end of input is accepted.
                if (_pos < _s.Length && _s[_pos] == '}') _pos++;
                return $"<mrow>{inner}</mrow>";
            }
            // An atom that yields nothing, such as "&", becomes an empty mrow so the parent
            // element keeps its child count.
            return ParseAtom() ?? "<mrow></mrow>";
        }

        private string ReadBracedText()
        {
            SkipSpace();
            if (_pos >= _s.Length || _s[_pos] != '{') return "";
            // depth counts nested braces; start is the index just after the opening brace.
            int depth = 0, start = ++_pos;
            while (_pos < _s.Length)
            {
                if (_s[_pos] == '{') depth++;
                else if (_s[_pos] == '}') { if (depth == 0) break; depth--; }
                _pos++;
            }
            // Text is taken raw, nested braces included, e.g. \text{a{b}c} gives "a{b}c".
            var text = _s.Substring(start, _pos - start);
            // Consumes the closing brace when there is one.
            if (_pos < _s.Length) _pos++;
            return text;
        }

        private string? ParseAtom()
        {
            // Callers only call this with the cursor inside the string.
            char c = _s[_pos];
            if (c == '{')
            {
                return ParseArgument();
            }
            // A number is a run of digits and dots, so "3.14" is one <mn>, and ".5" also starts a
            // number.
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < _s.Length && char.IsDigit(_s[_pos + 1])))
            {
                int start = _pos;
                while (_pos < _s.Length && (char.IsDigit(_s[_pos]) || _s[_pos] == '.')) _pos++;
                return $"<mn>{_s.Substring(start, _pos - start)}</mn>";
            }
            // Each letter is its own <mi>, so "ab" gives two identifiers.
            if (char.IsLetter(c))
            {
                _pos++;
                return $"<mi>{Esc(c.ToString())}</mi>";
            }
            if (c == '\\') return ParseCommand();
            _pos++;
            // & yields nothing, also outside an environment; ~ becomes a fixed 0.3em space.
            if (c == '&' || c == '~') return c == '~' ? "<mspace width=\"0.3em\"/>" : null;
            // A ^ or _ with no base is consumed and yields an empty mrow.
            if (c == '^' || c == '_') return "<mrow></mrow>";
            // Any other character becomes an escaped operator, e.g. "<" gives <mo>&lt;</mo>.
            return $"<mo>{Esc(c.ToString())}</mo>";
        }

        private string? ParseCommand()
        {
            var cmd = PeekCommand();
            // The whole command, backslash included, is consumed before its arguments are read.
            _pos += cmd.Length;
            var name = cmd.Substring(1);

            switch (name)
            {
                case "frac": case "dfrac": case "tfrac":
                    // The first argument is the numerator and the second the denominator, e.g.
                    // \frac{a}{b} gives
                    // <mfrac><mrow><mi>a</mi></mrow><mrow><mi>b</mi></mrow></mfrac>.
                    return $"<mfrac>{ParseArgument()}{ParseArgument()}</mfrac>";
                case "binom":
                    // linethickness="0" is what Convert maps to the OMML noBar fraction type.
                    return $"<mrow><mo>(</mo><mfrac linethickness=\"0\">{ParseArgument()}{ParseArgument()}</mfrac><mo>)</mo></mrow>";
                case "sqrt":
                    SkipSpace();
                    if (_pos < _s.Length && _s[_pos] == '[')
                    {
                        // The degree runs to the first ']' and is parsed by its own parser;
                        // \sqrt[3]{x} gives <mroot> with the x row first and the 3 row second.
                        int close = _s.IndexOf(']', _pos);
                        if (close > _pos)
                        {
                            var degree = new LatexParser(_s.Substring(_pos + 1, close - _pos - 1)).ParseUntil(null);
                            _pos = close + 1;
                            return $"<mroot>{ParseArgument()}<mrow>{degree}</mrow></mroot>";
                        }
                    }
                    return $"<msqrt>{ParseArgument()}</msqrt>";
                case "text": case "textrm": case "mbox": case "operatorname":
                    var text = ReadBracedText();
                    // \operatorname gives one upright identifier; the other three give <mtext>.
                    return name == "operatorname" ? $"<mi mathvariant=\"normal\">{Esc(text)}</mi>" : $"<mtext>{Esc(text)}</mtext>";
                case "mathrm": case "mathbf": case "mathit": case "mathbb": case "mathcal": case "mathsf": case "mathtt": case "boldsymbol": case "textbf":
                    // \mathtt falls to the default and gives monospace.
                    var variant = name switch
                    {
                        "mathrm" => "normal", "mathbf" or "boldsymbol" or "textbf" => "bold", "mathit" => "italic",
                        "mathbb" => "double-struck", "mathcal" => "script", "mathsf" => "sans-serif", _ => "monospace",
                    };
                    // Convert applies only the "normal" and "bold" variants to the runs it
                    // produces.
                    return $"<mstyle mathvariant=\"{variant}\">{ParseArgument()}</mstyle>";
                // \left, \right and the size commands all read exactly one delimiter that follows,
                // either a character or a command.
                case "left": case "right": case "big": case "Big": case "bigl": case "bigr": case "Bigl": case "Bigr":
                    SkipSpace();
                    if (_pos >= _s.Length) return null;
                    string fence;
                    if (_s[_pos] == '\\')
                    {
                        var f = PeekCommand();
                        _pos += f.Length;
                        // A command delimiter is looked up in Operators, e.g. \left\langle gives
                        // ⟨; an unknown one keeps its name, e.g. \lvert gives "lvert".
                        fence = Operators.TryGetValue(f.Substring(1), out var op) ? op : f.Substring(1);
                    }
                    else fence = _s[_pos++].ToString();
                    // "." is the empty delimiter and yields nothing.
                    return fence == "." ? null : $"<mo stretchy=\"true\">{Esc(fence)}</mo>";
                case "begin":
                    // The environment name is read from braces, then the cells are parsed.
                    return ParseEnvironment(ReadBracedText());
                case "\\":
                    // \\ outside an environment yields nothing.
                    return null;
                case ",": case ":": case ";": case "quad": case "qquad": case " ": case "!":
                    // \! yields nothing; all other spacing commands give the same 0.3em space.
                    return name == "!" ? null : "<mspace width=\"0.3em\"/>";
            }

            if (Accents.TryGetValue(name, out var accent))
                return $"<mover accent=\"true\">{ParseArgument()}<mo>{Esc(accent)}</mo></mover>";
            if (name == "underline")
                return $"<munder>{ParseArgument()}<mo>_</mo></munder>";
            if (BigOperators.TryGetValue(name, out var big))
                return $"<mo>{big}</mo>";
            if (Functions.Contains(name))
                return $"<mi mathvariant=\"normal\">{name}</mi>";
            if (Symbols.TryGetValue(name, out var sym))
                return $"<mi>{sym}</mi>";
            if (Operators.TryGetValue(name, out var opr))
                return $"<mo>{Esc(opr)}</mo>";
            // An unknown command such as \foo gives <mi mathvariant="normal">foo</mi>.
            return $"<mi mathvariant=\"normal\">{Esc(name)}</mi>";
        }

        private string ParseEnvironment(string env)
        {
            // rows holds finished rows; row is the one being filled.
            var rows = new List<List<string>>();
            var row = new List<string>();
            while (true)
            {
                // Each cell runs until &, \\, '}', the end, or a stop command.
                var cell = ParseUntil("&");
                row.Add(cell);
                SkipSpace();
                if (_pos >= _s.Length) break;
                // & ends the cell; the next cell goes in the same row.
                if (_s[_pos] == '&') { _pos++; continue; }
                var cmd = PeekCommand();
                // \\ ends the row.
                if (cmd == "\\\\") { _pos += 2; rows.Add(row); row = new List<string>(); continue; }
                // "\end" is four characters; the environment name after it is read and discarded,
                // not compared with the \begin name.
                if (cmd == "\\end") { _pos += 4; ReadBracedText(); break; }
                // A stray '}' is skipped so the table keeps parsing.
                if (_s[_pos] == '}') { _pos++; continue; }
            }
            // The last row is kept unless it is one empty cell, so a trailing \\ before \end adds
            // no empty row.
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row);
            var table = "<mtable>" + string.Concat(rows.Select(r => "<mtr>" + string.Concat(r.Select(c => $"<mtd>{c}</mtd>")) + "</mtr>")) + "</mtable>";
            // pmatrix, bmatrix and vmatrix are fenced on both sides, cases only on the left; other
            // names such as matrix or aligned give the bare table.
            return env switch
            {
                "pmatrix" => $"<mrow><mo>(</mo>{table}<mo>)</mo></mrow>",
                "bmatrix" => $"<mrow><mo>[</mo>{table}<mo>]</mo></mrow>",
                "vmatrix" => $"<mrow><mo>|</mo>{table}<mo>|</mo></mrow>",
                "cases" => $"<mrow><mo>{{</mo>{table}</mrow>",
                _ => table,
            };
        }
    }

    #endregion

    #region MathML → OMML

    /// <summary>
    /// MathML（&lt;math&gt; 或任一表现元素）→ &lt;m:oMath xmlns:m=…&gt;…&lt;/m:oMath&gt;。
    /// </summary>
    public static string MathMLToOmml(string mathml)
    {
        // Blank input gives "", not null.
        if (string.IsNullOrWhiteSpace(mathml)) return "";
        var xml = mathml.Trim();
        // MathJax/temml output may use named entities XML does not know.
        xml = xml.Replace("&nbsp;", "&#160;").Replace("&InvisibleTimes;", "&#8290;").Replace("&ApplyFunction;", "&#8289;");
        // Elements are matched by local name, so MathML with or without its namespace converts alike.
        var root = XElement.Parse(xml);
        // Declaring xmlns:m on this element makes the serialized output use the m: prefix
        // throughout.
        var oMath = new XElement(M + "oMath", new XAttribute(XNamespace.Xmlns + "m", M.NamespaceName));
        // The root acts as a container: only its children are converted.
        oMath.Add(ConvertChildren(root));
        // DisableFormatting adds no whitespace between runs.
        return oMath.ToString(SaveOptions.DisableFormatting);
    }

    private static IEnumerable<XElement> ConvertChildren(XElement parent) =>
        parent.Elements().SelectMany(Convert);

    /// <summary>
    /// A missing node gives an empty container, e.g. an msup with one child gives an empty
    /// &lt;m:sup/&gt;.
    /// </summary>
    private static XElement Arg(XName name, XElement? node) =>
        new XElement(name, node == null ? Enumerable.Empty<XElement>() : Convert(node));

    /// <summary>
    /// Without plain the run has no rPr and Word uses its default math style; plain adds m:sty p
    /// (upright), or with literal m:nor (normal text). xml:space="preserve" keeps leading and
    /// trailing spaces in m:t.
    /// </summary>
    private static XElement Run(string text, bool plain = false, bool literal = false)
    {
        var r = new XElement(M + "r");
        if (plain) r.Add(new XElement(M + "rPr", literal ? new XElement(M + "nor") : new XElement(M + "sty", new XAttribute(M + "val", "p"))));
        r.Add(new XElement(M + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        return r;
    }

    /// <summary>
    /// True only for a single-character &lt;mo&gt; that is one of the nine big operators; chr
    /// receives that character.
    /// </summary>
    private static bool IsNary(XElement? e, out string chr)
    {
        chr = e?.Name.LocalName == "mo" ? e.Value.Trim() : "";
        return chr.Length == 1 && "∑∏∐∫∬∭∮⋃⋂".Contains(chr);
    }

    /// <summary>
    /// Integral signs put their limits to the side (subSup), the other operators above and below
    /// (undOvr); a missing limit is hidden with subHide or supHide.
    /// </summary>
    private static XElement Nary(string chr, XElement? sub, XElement? sup, IEnumerable<XElement> body) =>
        new XElement(M + "nary",
            new XElement(M + "naryPr",
                new XElement(M + "chr", new XAttribute(M + "val", chr)),
                new XElement(M + "limLoc", new XAttribute(M + "val", "∫∬∭∮".Contains(chr) ? "subSup" : "undOvr")),
                sub == null ? new XElement(M + "subHide", new XAttribute(M + "val", "1")) : null,
                sup == null ? new XElement(M + "supHide", new XAttribute(M + "val", "1")) : null),
            Arg(M + "sub", sub), Arg(M + "sup", sup), new XElement(M + "e", body));

    private static IEnumerable<XElement> Convert(XElement e)
    {
        var kids = e.Elements().ToList();
        // Kid returns null for a missing child, and Arg turns null into an empty element.
        XElement? Kid(int i) => i < kids.Count ? kids[i] : null;
        switch (e.Name.LocalName)
        {
            // Row-like containers and table cells are flattened into the runs and structures of
            // their children.
            case "math": case "mrow": case "mstyle": case "mpadded": case "mphantom": case "menclose": case "mtd":
                // A big operator followed by its operand inside one row becomes m:nary over the rest.
                var result = new List<XElement>();
                for (int i = 0; i < kids.Count; i++)
                {
                    var k = kids[i];
                    var name = k.Name.LocalName;
                    // For a scripted child, its first child (the base) decides whether it is a big
                    // operator.
                    var baseEl = name is "msubsup" or "munderover" or "msub" or "munder" or "msup" or "mover" ? k.Elements().FirstOrDefault() : k;
                    if (IsNary(baseEl, out var chr))
                    {
                        var parts = k.Elements().ToList();
                        XElement? sub = null, sup = null;
                        // For msubsup and munderover the second child is the lower limit and the
                        // third, if present, the upper.
                        if (name is "msubsup" or "munderover") { sub = parts[1]; sup = parts.ElementAtOrDefault(2); }
                        else if (name is "msub" or "munder") sub = parts[1];
                        else if (name is "msup" or "mover") sup = parts[1];
                        // Everything after the operator in this row becomes its body, and the loop
                        // stops: a row with ∑ under i and over n, followed by a_i, gives one
                        // m:nary whose m:e holds a_i.
                        var rest = kids.Skip(i + 1).SelectMany(Convert).ToList();
                        result.Add(Nary(chr, sub, sup, rest));
                        break;
                    }
                    result.AddRange(Convert(k));
                }
                // Only "normal" or "bold" on an mstyle applies, and only to direct m:r children
                // with no rPr (bold gives sty b, normal gives p); runs inside nested structures
                // stay unchanged.
                if (e.Name.LocalName == "mstyle" && (string?)e.Attribute("mathvariant") is "normal" or "bold")
                    foreach (var r in result.Where(x => x.Name == M + "r"))
                        if (r.Element(M + "rPr") == null)
                            r.AddFirst(new XElement(M + "rPr", new XElement(M + "sty", new XAttribute(M + "val", (string?)e.Attribute("mathvariant") == "bold" ? "b" : "p"))));
                return result;
            case "semantics":
                // Only the first child is converted; the annotations that follow it are dropped.
                return kids.Count > 0 ? Convert(kids[0]) : Enumerable.Empty<XElement>();
            // These elements produce no OMML; spacing comes from Word's own math layout.
            case "annotation": case "annotation-xml": case "mspace": case "none": case "mprescripts":
                return Enumerable.Empty<XElement>();
            case "mi":
                var text = e.Value.Trim();
                // An identifier is upright when it is marked normal or has more than one
                // character, e.g. "sin"; a single letter keeps the default italic.
                bool normal = (string?)e.Attribute("mathvariant") == "normal" || text.Length > 1;
                return new[] { Run(text, normal) };
            case "mn": case "mo":
                // Numbers and operators are trimmed and get no rPr.
                return new[] { Run(e.Value.Trim()) };
            case "mtext": case "ms":
                // Text is kept untrimmed and marked m:nor so Word shows it as ordinary text.
                return new[] { Run(e.Value, true, true) };
            case "mfrac":
                var f = new XElement(M + "f");
                // Any of these zero thicknesses gives a fraction with no bar, which is how \binom
                // comes out.
                if ((string?)e.Attribute("linethickness") is "0" or "0px" or "0pt")
                    f.Add(new XElement(M + "fPr", new XElement(M + "type", new XAttribute(M + "val", "noBar"))));
                // The first child is the numerator and the second the denominator.
                f.Add(Arg(M + "num", Kid(0)), Arg(M + "den", Kid(1)));
                return new[] { f };
            case "msup":
                // A scripted big operator converted on its own, outside a row, gets an empty body.
                if (IsNary(Kid(0), out var c1)) return new[] { Nary(c1, null, Kid(1), Enumerable.Empty<XElement>()) };
                return new[] { new XElement(M + "sSup", Arg(M + "e", Kid(0)), Arg(M + "sup", Kid(1))) };
            case "msub":
                if (IsNary(Kid(0), out var c2)) return new[] { Nary(c2, Kid(1), null, Enumerable.Empty<XElement>()) };
                return new[] { new XElement(M + "sSub", Arg(M + "e", Kid(0)), Arg(M + "sub", Kid(1))) };
            case "msubsup":
                if (IsNary(Kid(0), out var c3)) return new[] { Nary(c3, Kid(1), Kid(2), Enumerable.Empty<XElement>()) };
                return new[] { new XElement(M + "sSubSup", Arg(M + "e", Kid(0)), Arg(M + "sub", Kid(1)), Arg(M + "sup", Kid(2))) };
            case "msqrt":
                // A square root hides the degree and puts all children into m:e.
                return new[] { new XElement(M + "rad",
                    new XElement(M + "radPr", new XElement(M + "degHide", new XAttribute(M + "val", "1"))),
                    new XElement(M + "deg"), new XElement(M + "e", ConvertChildren(e))) };
            case "mroot":
                // MathML mroot has the base first and the index second; OMML wants the degree
                // before the body.
                return new[] { new XElement(M + "rad", Arg(M + "deg", Kid(1)), Arg(M + "e", Kid(0))) };
            case "mover":
            case "munder":
                if (IsNary(Kid(0), out var c4))
                    return new[] { e.Name.LocalName == "mover" ? Nary(c4, null, Kid(1), Enumerable.Empty<XElement>()) : Nary(c4, Kid(1), null, Enumerable.Empty<XElement>()) };
                var mark = Kid(1);
                // A one-character operator over a base is an accent, not a limit.
                if (e.Name.LocalName == "mover" && mark?.Name.LocalName == "mo" && mark.Value.Trim().Length == 1)
                {
                    var ch = mark.Value.Trim();
                    // Overline-like characters become a top bar instead of an accent.
                    if (ch == "¯" || ch == "‾" || ch == "_")
                        return new[] { new XElement(M + "bar", new XElement(M + "barPr", new XElement(M + "pos", new XAttribute(M + "val", "top"))), Arg(M + "e", Kid(0))) };
                    return new[] { new XElement(M + "acc", new XElement(M + "accPr", new XElement(M + "chr", new XAttribute(M + "val", ch))), Arg(M + "e", Kid(0))) };
                }
                // Any other over- or under-script becomes an upper or lower limit on the base.
                var limName = e.Name.LocalName == "mover" ? "limUpp" : "limLow";
                return new[] { new XElement(M + limName, Arg(M + "e", Kid(0)), Arg(M + "lim", mark)) };
            case "munderover":
                if (IsNary(Kid(0), out var c5)) return new[] { Nary(c5, Kid(1), Kid(2), Enumerable.Empty<XElement>()) };
                // A non-operator with both scripts becomes a limLow wrapped in a limUpp.
                return new[] { new XElement(M + "limUpp",
                    new XElement(M + "e", new XElement(M + "limLow", Arg(M + "e", Kid(0)), Arg(M + "lim", Kid(1)))),
                    Arg(M + "lim", Kid(2))) };
            case "mfenced":
                // Missing open or close attributes default to parentheses.
                var open = (string?)e.Attribute("open") ?? "(";
                var close = (string?)e.Attribute("close") ?? ")";
                return new[] { new XElement(M + "d",
                    new XElement(M + "dPr", new XElement(M + "begChr", new XAttribute(M + "val", open)), new XElement(M + "endChr", new XAttribute(M + "val", close))),
                    kids.Select(k => new XElement(M + "e", Convert(k)))) };
            case "mtable":
                // Each mtr or mlabeledtr becomes an m:mr, and each of its children an m:e cell.
                return new[] { new XElement(M + "m", e.Elements().Where(r => r.Name.LocalName is "mtr" or "mlabeledtr")
                    .Select(r => new XElement(M + "mr", r.Elements().Select(cell => new XElement(M + "e", Convert(cell)))))) };
            case "mtr":
                // An mtr outside an mtable is flattened into its cells' content.
                return kids.SelectMany(Convert);
            default:
                // Unknown elements are replaced by their converted children.
                return ConvertChildren(e);
        }
    }

    #endregion
}
