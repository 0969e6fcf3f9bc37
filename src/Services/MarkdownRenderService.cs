/*
 * Drives a hidden WebView2 page that hosts MathJax and mermaid, and uses it to turn LaTeX into
 * OMML and Mermaid blocks into PNG or SVG for Word export. InitializeAsync must run first, on the
 * thread that owns the WebView2: it records that thread's SynchronizationContext, hooks
 * OnWebMessage, loads RenderPage and waits for its "ready" message. Each CallAsync parks a
 * TaskCompletionSource in _pending under a fresh id and runs run(id, kind, arg) in the page;
 * OnWebMessage completes the entry with the same id. Timeouts, failures and Detach all end a
 * request with null. ExportAsync chains the pieces: Mermaid images, then formula OMML, then the
 * Word file, then formula replacement.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Web.WebView2.Core;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 离屏 WebView2 渲染器：MathJax（LaTeX → MathML → OMML）与 Mermaid（SVG / PNG）。
/// MarkdownExportPage starts it with the hidden WebView2 in its MathRenderHost and detaches it when
/// the page unloads. While it is not initialized every render returns null, and
/// MarkdownToWordService falls back to NodeMathJaxFallbackService.
/// </summary>
public sealed class MarkdownRenderService
{
    /// <summary>
    /// Single shared instance; the private constructor keeps every caller on this one WebView2 and
    /// one pending map.
    /// </summary>
    public static MarkdownRenderService Instance { get; } = new();

    /// <summary>
    /// Null before InitializeAsync and after Detach; CallAsync copies it to a local before using
    /// it.
    /// </summary>
    private CoreWebView2? _web;
    /// <summary>
    /// Context captured at initialization; CallAsync posts script calls to it when invoked from
    /// another thread.
    /// </summary>
    private SynchronizationContext? _ui;
    /// <summary>
    /// Keyed by request id ("ready" during start-up, otherwise a GUID); a null result means the
    /// render failed or was cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string?>> _pending = new();

    public bool IsInitialized { get; private set; }

    private MarkdownRenderService() { }

    /// <summary>
    /// The page loads MathJax and mermaid from https://appassets.local/ and answers each run()
    /// through postMessage({id, ok, result}). "ready" is posted once both libraries are loaded.
    /// </summary>
    private const string RenderPage = @"<!DOCTYPE html><html><head><meta charset='utf-8'>
<script>
var mjReady = false, mmReady = false;
function post(m) { window.chrome.webview.postMessage(m); }
function check() { if (mjReady && mmReady) post({ id: 'ready', ok: true }); }
window.MathJax = { startup: { typeset: false, ready: function () { MathJax.startup.defaultReady(); mjReady = true; check(); } } };
function svgToPng(svg) {
  return new Promise(function (resolve, reject) {
    var img = new Image();
    img.onload = function () {
      var scale = 2, c = document.createElement('canvas');
      c.width = Math.max(1, img.width * scale); c.height = Math.max(1, img.height * scale);
      var ctx = c.getContext('2d');
      ctx.fillStyle = 'white'; ctx.fillRect(0, 0, c.width, c.height);
      ctx.drawImage(img, 0, 0, c.width, c.height);
      resolve(c.toDataURL('image/png').split(',')[1]);
    };
    img.onerror = function () { reject('svg image failed'); };
    img.src = 'data:image/svg+xml;base64,' + btoa(unescape(encodeURIComponent(svg)));
  });
}
async function run(id, kind, arg) {
  try {
    var r;
    if (kind === 'tex') r = MathJax.tex2mml(arg, { display: false });
    else if (kind === 'svg') r = (await mermaid.render('m' + id, arg)).svg;
    else r = await svgToPng((await mermaid.render('m' + id, arg)).svg);
    post({ id: id, ok: true, result: r });
  } catch (e) { post({ id: id, ok: false, result: String(e) }); }
}
</script>
<script src='https://appassets.local/mathjax-tex-mml-svg.js' async></script>
<script src='https://appassets.local/mermaid.min.js' onload='mermaid.initialize({ startOnLoad: false, securityLevel: ""strict"" }); mmReady = true; check();'></script>
</head><body></body></html>";

    /// <summary>接管页面里隐藏的 WebView2，等渲染页就绪（最多 15 秒）。</summary>
    public async Task InitializeAsync(CoreWebView2 web)
    {
        // A second call returns here, so OnWebMessage is never attached twice.
        if (IsInitialized) return;
        // If there is no current context, _ui stays null and CallAsync calls ExecuteScriptAsync
        // directly.
        _ui = SynchronizationContext.Current;
        _web = web;
        web.WebMessageReceived += OnWebMessage;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // OnWebMessage when TrySetResult is called.
        var ready = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before navigation so the page's "ready" message always finds its entry.
        _pending["ready"] = ready;
        web.NavigateToString(RenderPage);
        // Gives the page 15000 ms to load both libraries.
        var done = await Task.WhenAny(ready.Task, Task.Delay(15000));
        _pending.TryRemove("ready", out _);
        // The page posts ready without a result, so OnWebMessage completes it with "" rather than
        // null; null only comes from Detach, and a timeout leaves the flag false.
        IsInitialized = done == ready.Task && ready.Task.Result != null;
    }

    /// <summary>宿主页面卸载时调用：之后的渲染请求都走兜底。</summary>
    public void Detach()
    {
        // Cleared first so CallAsync calls that start from now on return null at once.
        IsInitialized = false;
        if (_web != null) _web.WebMessageReceived -= OnWebMessage;
        _web = null;
        // Completing each entry with null wakes its awaiter now instead of after its timeout.
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var tcs)) tcs.TrySetResult(null);
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebMessageAsJson is the posted object serialized as JSON, e.g.
            // {"id":"…","ok":true,"result":"…"}.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            var id = root.GetProperty("id").GetString() ?? "";
            var ok = root.GetProperty("ok").GetBoolean();
            // ok with a string result gives that string, ok without one gives "", and not ok gives
            // null; {id:'ready', ok:true} therefore yields "".
            string? result = ok ? (root.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : "") : null;
            if (!ok && root.TryGetProperty("result", out var err))
                LoggerService.Log("markdown_render_failed", err.ToString(), LogLevel.Warning);
            // An id that is unknown or was already removed after a timeout is ignored.
            if (_pending.TryRemove(id, out var tcs)) tcs.TrySetResult(result);
        }
        catch (Exception ex)
        {
            // A message that fails to parse completes nothing, so its request ends by timeout.
            LoggerService.LogError("markdown_render_message", ex);
        }
    }

    /// <summary>在渲染页里执行一次 run(id, kind, arg)，失败或超时返回 null。</summary>
    internal async Task<string?> CallAsync(string kind, string arg, int timeoutMs = 30000)
    {
        // Local copy, because Detach may set _web to null while this call is running.
        var web = _web;
        if (!IsInitialized || web == null) return null;
        // The "N" format is 32 hex digits with no hyphens; the page also uses it in the mermaid
        // element id 'm' + id.
        var id = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        // JSON serialization turns each value into a quoted, escaped JavaScript string literal, so
        // the contents of arg cannot change the shape of the call.
        var script = $"run({JsonSerializer.Serialize(id)}, {JsonSerializer.Serialize(kind)}, {JsonSerializer.Serialize(arg)})";
        // CoreWebView2 may only be called on the thread that created it.
        if (_ui == null || SynchronizationContext.Current == _ui) _ = web.ExecuteScriptAsync(script);
        else _ui.Post(_ => { try { _ = web.ExecuteScriptAsync(script); } catch { tcs.TrySetResult(null); } }, null);
        // The Task returned by ExecuteScriptAsync is discarded; the answer comes only through the
        // web message or the timeout (30000 ms by default).
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        // The entry is removed on both outcomes, so a message that arrives late finds nothing to
        // complete.
        _pending.TryRemove(id, out _);
        return done == tcs.Task ? tcs.Task.Result : null;
    }

    /// <summary>LaTeX → OMML（MathJax 出 MathML，再由 MathOmmlConverter 转换）；未就绪或失败返回 null。</summary>
    public async Task<string?> RenderLatexToOmmlAsync(string latex)
    {
        // The page calls MathJax.tex2mml with display false, so the MathML is for inline math.
        var mathml = await CallAsync("tex", latex);
        // Both null (not ready, failed, timed out) and "" end here as null.
        if (string.IsNullOrEmpty(mathml)) return null;
        // Any exception from MathMLToOmml, such as malformed XML, becomes null.
        try { return MathOmmlConverter.MathMLToOmml(mathml); }
        catch { return null; }
    }

    /// <summary>
    /// Markdown 里的公式源码（去掉 $$…$$、\[…\]、\(…\)、$…$ 定界符并去首尾空白），代码块里的除外。
    /// These are the keys WordFormulaReplacementService looks up.
    /// </summary>
    public static IEnumerable<string> ExtractFormulas(string markdown)
    {
        if (string.IsNullOrEmpty(markdown)) return Enumerable.Empty<string>();
        // Removes fenced code blocks first: Multiline makes ^ match at each line start, and \1
        // requires the closing fence to use the same marker as the opening one.
        var text = Regex.Replace(markdown, @"^\s*(```|~~~)[\s\S]*?^\s*\1", "", RegexOptions.Multiline);
        var found = new List<string>();
        // Delimiter order matters: each $$…$$ is taken out and replaced by a space before the
        // single-$ pass, so "$$a$$ and $b$" yields "a" and then "b", not a stray "$a$$".
        text = Regex.Replace(text, @"\$\$([\s\S]+?)\$\$", m => { found.Add(m.Groups[1].Value.Trim()); return " "; });
        text = Regex.Replace(text, @"\\\[([\s\S]+?)\\\]", m => { found.Add(m.Groups[1].Value.Trim()); return " "; });
        text = Regex.Replace(text, @"\\\(([\s\S]+?)\\\)", m => { found.Add(m.Groups[1].Value.Trim()); return " "; });
        // The lookarounds reject $$ on either side and the class forbids newlines, so inline math
        // must stay on one line.
        foreach (Match m in Regex.Matches(text, @"(?<!\$)\$(?!\$)([^\$\n]+?)\$(?!\$)"))
            found.Add(m.Groups[1].Value.Trim());
        // Empty bodies are dropped and Distinct keeps the first-seen order, so each formula is
        // rendered once.
        return found.Where(f => f.Length > 0).Distinct().ToList();
    }

    /// <summary>用 WebView2 渲染公式与 Mermaid 后导出 Word（MarkdownToWordService 在本服务就绪时交给这里）。</summary>
    public async Task<CitationExportReport> ExportAsync(string markdown, string outputPath, MarkdownToWordService.ExportOptions options, CitationExportReport? citations = null)
    {
        // The report object passed in, or this new one, is filled by the conversion and returned.
        citations ??= new CitationExportReport();
        // Wrapped before extraction so the formula and Mermaid keys match the text that
        // ConvertMarkdownToWord reads.
        markdown = MarkdownToWordService.AutoWrapMathExpressions(markdown);

        // PNG bytes keyed by block code; blocks that failed to render are absent.
        var mermaidCache = await MermaidRenderService.Instance.ExtractAndRenderAllAsync(markdown);
        Dictionary<string, byte[]>? emfCache = null;
        if (options.PreferVectorGraphics)
        {
            emfCache = new Dictionary<string, byte[]>();
            // Only blocks that already rendered as PNG get an EMF attempt; a failure for one block
            // leaves it PNG-only.
            foreach (var code in mermaidCache.Keys)
            {
                try
                {
                    var svg = await MermaidRenderService.Instance.RenderSvgAsync(code);
                    var emf = svg == null ? null : SvgToEmfConverter.ConvertSvgToEmf(svg, 300f);
                    if (emf != null) emfCache[code] = emf;
                }
                catch { }
            }
        }

        // Only formulas that rendered to non-empty OMML are added to this dictionary.
        var ommlCache = new Dictionary<string, string>();
        foreach (var formula in ExtractFormulas(markdown))
        {
            // Awaited one at a time, so the page handles one formula render at a time.
            var omml = await RenderLatexToOmmlAsync(formula);
            if (!string.IsNullOrEmpty(omml)) ommlCache[formula] = omml;
        }

        var service = new MarkdownToWordService(mermaidCache, emfCache);
        // Task.Run moves the synchronous document build off the calling thread while this method
        // awaits it.
        await Task.Run(() => service.ConvertMarkdownToWord(markdown, outputPath, options, citations));
        // Formula replacement runs on the file that was just written, and only when at least one
        // formula rendered.
        if (ommlCache.Count > 0)
            await new WordFormulaReplacementService(ommlCache).ReplaceFormulasInWordAsync(outputPath);
        return citations;
    }
}

/// <summary>
/// Mermaid 渲染：经 MarkdownRenderService 的渲染页出 PNG / SVG；渲染页未就绪时返回空结果。
/// </summary>
public sealed class MermaidRenderService
{
    /// <summary>
    /// Single shared instance; all rendering goes through MarkdownRenderService.Instance.
    /// </summary>
    public static MermaidRenderService Instance { get; } = new();

    private MermaidRenderService() { }

    /// <summary>
    /// Keys are each block's lines between the ```mermaid fence and its closing fence, joined with
    /// "\n": the key MarkdownToWordService.ParseMarkdownToWord looks up.
    /// </summary>
    public async Task<Dictionary<string, byte[]>> ExtractAndRenderAllAsync(string markdown)
    {
        var result = new Dictionary<string, byte[]>();
        foreach (var code in ExtractBlocks(markdown))
        {
            // A repeated block is rendered only once.
            if (result.ContainsKey(code)) continue;
            // In the page, "png" renders the SVG, draws it on a white canvas at twice its size and
            // returns the base64 data without the data URL prefix.
            var png = await MarkdownRenderService.Instance.CallAsync("png", code);
            // Failed renders are left out, so callers see the block as having no image.
            if (!string.IsNullOrEmpty(png)) result[code] = Convert.FromBase64String(png);
        }
        return result;
    }

    /// <summary>
    /// Returns the raw SVG text, or null when the page is not ready or the render fails.
    /// </summary>
    public Task<string?> RenderSvgAsync(string code) => MarkdownRenderService.Instance.CallAsync("svg", code);

    private static IEnumerable<string> ExtractBlocks(string markdown)
    {
        // Splitting on all three line-ending forms keeps the keys free of '\r'.
        var lines = (markdown ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        List<string>? block = null;
        foreach (var line in lines)
        {
            var t = line.Trim();
            // The opening fence is matched by prefix, so "```mermaid" followed by more text still
            // opens a block; the closing line must be exactly ``` or ~~~ after trimming, and a
            // block left open at the end is never yielded.
            if (block == null && (t.StartsWith("```mermaid") || t.StartsWith("~~~mermaid"))) block = new List<string>();
            else if (block != null && (t == "```" || t == "~~~")) { yield return string.Join("\n", block); block = null; }
            else block?.Add(line);
        }
    }
}
