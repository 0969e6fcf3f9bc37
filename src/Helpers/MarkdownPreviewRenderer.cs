/*
 * Turns Markdown into a standalone HTML page for a WebView2 preview, keeping TeX math intact and
 * loading MathJax and Mermaid inside the page. ConvertMarkdown has ProtectLatex hide math spans
 * behind HTML-comment placeholders. Markdig then renders the remaining text with raw HTML
 * disabled, and the encoded placeholders are swapped back for the encoded math text.
 * ConvertToHtmlWithCss wraps that body with a style block and the script blocks, and Render hands
 * the finished page to the control.
 */
using Markdig;
using Microsoft.Web.WebView2.Wpf;

namespace AcademicPaperAssistant.Helpers
{
    public static class MarkdownPreviewRenderer
    {
        /// <summary>
        /// Stylesheet used by ConvertToHtml. Callers that want another look pass their own CSS to
        /// ConvertToHtmlWithCss, which inserts it into the style tag unchanged.
        /// </summary>
        private const string DefaultCss = @"
body { font-family: 'Microsoft YaHei', 'Segoe UI', Arial, sans-serif; padding: 24px;
       line-height: 1.8; color: #1F2937; background: white; max-width: 100%; }
h1 { font-size: 28px; margin-top: 0; margin-bottom: 20px; padding-bottom: 10px;
     border-bottom: 2px solid #2A6EBB; color: #1F2937; }
h2 { font-size: 24px; margin-top: 30px; margin-bottom: 15px; color: #1F2937; }
h3 { font-size: 20px; margin-top: 25px; margin-bottom: 10px; color: #374151; }
h4 { font-size: 18px; margin-top: 20px; margin-bottom: 8px; color: #4B5563; }
p { margin-bottom: 16px; text-align: justify; }
ul, ol { margin-left: 20px; margin-bottom: 16px; }
li { margin-bottom: 8px; }
blockquote { border-left: 4px solid #2A6EBB; padding: 12px 16px; margin: 0 0 16px 0;
             color: #4B5563; font-style: italic; background: #F8FAFC; border-radius: 0 8px 8px 0; }
code { background: #F3F4F6; padding: 2px 6px; border-radius: 4px;
       font-family: 'Consolas','Courier New',monospace; font-size: 14px; color: #DC2626; }
pre { background: #1F2937; color: #E5E7EB; padding: 16px; border-radius: 8px;
      overflow-x: auto; margin-bottom: 16px; }
pre code { background: none; padding: 0; color: inherit; }
table { border-collapse: collapse; width: 100%; margin-bottom: 16px; }
th, td { border: 1px solid #D1D5DB; padding: 12px; text-align: left; }
th { background: #F8FAFC; font-weight: 600; }
tr:nth-child(even) { background: #F9FAFB; }
hr { border: none; border-top: 1px solid #E5E7EB; margin: 24px 0; }
img { max-width: 100%; height: auto; border-radius: 8px; }
a { color: #2A6EBB; text-decoration: none; }
a:hover { text-decoration: underline; }
.mjx-chtml { font-size: 110% !important; }
	.mermaid, .mermaid svg, .mermaid-render, .mermaid-diagram { background: white !important; }
";

        /// <summary>
        /// MathJax is configured before its script loads so that both dollar and
        /// backslash-parenthesis delimiters are typeset. Pre and code elements are skipped, so
        /// math-like text in code blocks stays literal.
        /// </summary>
        private const string MathJaxScript = @"
<script>
window.MathJax = {
  tex: { inlineMath: [['$','$'], ['\\(','\\)']], displayMath: [['$$','$$'], ['\\[','\\]']],
         processEscapes: true, processEnvironments: true, tags: 'ams' },
  svg: { fontCache: 'global' },
  options: { skipHtmlTags: ['script','noscript','style','textarea','pre','code'] },
  startup: { pageReady: () => MathJax.startup.defaultPageReady() }
};
var cdns = [
  'https://appassets.local/mathjax-tex-mml-svg.js',
  'https://appassets.local/mathjax-tex-mml-svg.js',
  'https://appassets.local/mathjax-tex-mml-svg.js'
];
var loaded = false;
for (var i = 0; i < cdns.length; i++) {
  var s = document.createElement('script');
  s.src = cdns[i]; s.async = true;
  s.onload = function() { loaded = true; };
  s.onerror = function() { if (i === cdns.length - 1 && !loaded) console.log('MathJax CDN failed'); };
  document.head.appendChild(s);
}
</script>";

        /// <summary>
        /// Mermaid starts with startOnLoad off so that fenced mermaid blocks can first be rewritten
        /// into div.mermaid wrappers. mermaid.run() renders them only after that swap.
        /// </summary>
        private const string MermaidScript = @"
<script>
(function() {
  var s = document.createElement('script');
  s.src = 'https://appassets.local/mermaid.min.js';
  s.onload = function() {
    mermaid.initialize({ startOnLoad: false, theme: 'default', securityLevel: 'strict' });
    // Markdig renders fenced code blocks as <pre><code class=""language-mermaid"">code</code></pre>
    // Mermaid needs <div class=""mermaid"">code</div>
    var blocks = document.querySelectorAll('pre code.language-mermaid');
    blocks.forEach(function(code) {
      var pre = code.parentElement;
      var wrapper = document.createElement('div');
      wrapper.className = 'mermaid';
      wrapper.style.background = 'white';
      wrapper.style.padding = '20px';
      wrapper.style.borderRadius = '8px';
      wrapper.style.marginBottom = '16px';
      wrapper.textContent = code.textContent;
      pre.parentNode.replaceChild(wrapper, pre);
    });
    mermaid.run();
  };
  s.onerror = function() { console.log('Mermaid CDN failed to load'); };
  document.head.appendChild(s);
})();
</script>";

        /// <summary>将 Markdown 渲染到 WebView2，不再依赖系统默认浏览器</summary>
        public static void Render(WebView2 webView, string markdown)
        {
            // The HTML is built on the calling thread, and only the navigation is marshalled onto
            // the control's dispatcher; Invoke blocks until it finishes. CoreWebView2 is
            // dereferenced directly, so the control must already be initialised.
            var html = ConvertToHtml(markdown);
            webView.Dispatcher.Invoke(() =>
            {
                webView.CoreWebView2.NavigateToString(html);
            });
        }

        /// <summary>将 Markdown 转为 HTML body 内容（不含 &lt;html&gt;/&lt;head&gt;/&lt;body&gt; 标签）</summary>
        public static string ConvertMarkdown(string markdown)
        {
            // Null or empty input yields an empty body without reaching Markdig.
            if (string.IsNullOrEmpty(markdown)) return "";
            var latexMap = new Dictionary<string, string>();
            // ProtectLatex fills this map and the loop below reads it back, so both sides rely on
            // the same placeholder keys.
            var text = ProtectLatex(markdown, latexMap);

            // 使用 Advanced extensions：自动链接、脚注、表格、任务列表、引用块等
            var pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .DisableHtml()
                .Build();
            // DisableHtml escapes the comment placeholders: <!--LTD0--> comes out as
            // &lt;!--LTD0--&gt;. This is why the keys are matched HTML-encoded below.
            var html = Markdown.ToHtml(text, pipeline);

            // Worked case: "a $x_1$ b" becomes "a <!--LTD0--> b". Markdig emits "a
            // &lt;!--LTD0--&gt; b", and this loop puts "$x_1$" back, so the underscore never turns
            // into emphasis.
            foreach (var kvp in latexMap)
            {
                // Remove blockquote markers (`> `) within LaTeX content — blockquotes encountered during Markdig rendering should not enter LaTeX
                var cleaned = System.Text.RegularExpressions.Regex.Replace(
                    kvp.Value, @"^\s*>+\s*", "",
                    System.Text.RegularExpressions.RegexOptions.Multiline);
                // The math is HTML-encoded as well, so a character such as < inside a formula
                // stays text for MathJax instead of becoming markup.
                html = html.Replace(
                    System.Net.WebUtility.HtmlEncode(kvp.Key),
                    System.Net.WebUtility.HtmlEncode(cleaned));
            }
            return html;
        }

        /// <summary>将 LaTeX 占位符保护起来，防止 Markdig 过度解析下划线和大括号</summary>
        private static string ProtectLatex(string text, Dictionary<string, string> placeholders)
        {
            // All four passes share one counter, so every placeholder key is unique across kinds.
            // Double dollars must be consumed before single ones, or "$$a$$" would be split by the
            // inline pattern into a "$a$" match. The backslash-parenthesis pass accepts runs of
            // backslashes and always stores the single-backslash form.
            int idx = 0;
            // \[...\]  display math（优先于 $$（防止 \[x$y\] 被错误匹配）
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"\\\[([\s\S]*?)\\\]",
                m => { var p = $"<!--LTXD{idx++}-->"; placeholders[p] = m.Value; return p; });
            // \(...\)  inline math（优先于 $）
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"\\+\(([\s\S]*?)\\+\)",
                m => { var p = $"<!--LTXI{idx++}-->"; placeholders[p] = @"\(" + m.Groups[1].Value + @"\)"; return p; });
            // $$...$$  display math
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"\$\$([\s\S]*?)\$\$",
                m => { var p = $"<!--LTDD{idx++}-->"; placeholders[p] = m.Value; return p; });
            // $...$    inline math（需非空，跳过 $$）
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"\$([^$\n]+?)\$",
                m => { var p = $"<!--LTD{idx++}-->"; placeholders[p] = m.Value; return p; });
            // Math now appears in the returned text only as placeholders; the original spans live
            // solely in the dictionary.
            return text;
        }

        /// <summary>
        /// Default entry point: uses the built-in stylesheet and, unless disabled, MathJax.
        /// </summary>
        public static string ConvertToHtml(string markdown, bool includeMathJax = true)
            => ConvertToHtmlWithCss(markdown, DefaultCss, includeMathJax);

        public static string ConvertToHtmlWithCss(string markdown, string css, bool includeMathJax = true)
        {
            var body = ConvertMarkdown(markdown);
            var mathJaxScript = includeMathJax ? MathJaxScript : "";
            // Mermaid loading cannot be switched off; it is added to every page whatever
            // includeMathJax says.
            var mermaidScript = MermaidScript;
            return $@"<!DOCTYPE html><html><head><meta charset='utf-8'><style>{css}</style>{mathJaxScript}{mermaidScript}</head><body>{body}</body></html>";
        }

    }
}
