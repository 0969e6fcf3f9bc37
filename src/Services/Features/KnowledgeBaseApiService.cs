/*
 * Runs a small local HTTP endpoint on port 9876 that lets a browser extension save web pages into
 * the knowledge base. Start opens an HttpListener and launches a background loop. The loop hands
 * each incoming context to HandleRequest without awaiting it. HandleRequest adds CORS headers and
 * screens the Origin and Referer headers, then routes GET /ping and POST /kb/add. The add path
 * reads a size-capped JSON body and checks for duplicates, then either updates the matching item
 * or creates a new one. Every reply goes through RespondJson, which closes the response, so it
 * must be the last step of each request.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features;

public class KnowledgeBaseApiService : IDisposable
{
    private static KnowledgeBaseApiService? _instance;
    /// <summary>
    /// The single instance is created on first access; the constructor is private, so this property
    /// is the only way to get one.
    /// </summary>
    public static KnowledgeBaseApiService Instance => _instance ??= new KnowledgeBaseApiService();

    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private bool _running;
    public bool IsRunning => _running;

    /// <summary>请求正文硬上限，防止恶意扩展/页面发来超大正文撑爆内存。</summary>
    private const long MaxBodyBytes = 2 * 1024 * 1024;

    // UnsafeRelaxedJsonEscaping 保证中文/非 ASCII 标签落盘时原样输出，而不是 \u4E2D\u6587。
    private static readonly JsonSerializerOptions TagJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private KnowledgeBaseApiService() { }

    // ==================== 启动/停止 ====================

    public void Start()
    {
        // Calling Start while already running does nothing; after Stop it can run again because
        // Stop clears the flag.
        if (_running) return;
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:9876/");
            _listener.Start();
            _cts = new CancellationTokenSource();
            _running = true;
            // The loop task is deliberately not awaited, so Start returns immediately while
            // requests are served in the background.
            _ = ListenLoop(_cts.Token);
        }
        catch (HttpListenerException ex) when (ex.ErrorCode == 5) // Access denied
        {
            // 尝试注册 urlacl（静默，不弹窗）
            TryRegisterUrlAcl();
            // 重试
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add("http://localhost:9876/");
                _listener.Start();
                _cts = new CancellationTokenSource();
                _running = true;
                _ = ListenLoop(_cts.Token);
            }
            catch (Exception) { }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs netsh through the shell with the runas verb so it executes elevated, which requires
    /// UseShellExecute. It waits at most five seconds and ignores any failure, after which Start
    /// retries binding exactly once.
    /// </summary>
    private static void TryRegisterUrlAcl()
    {
        try
        {
            var psi = new ProcessStartInfo("netsh",
                "http add urlacl url=http://localhost:9876/ user=Everyone")
            {
                CreateNoWindow = true,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            var p = Process.Start(psi);
            p?.WaitForExit(5000);
        }
        catch { }
    }

    /// <summary>
    /// Cancelling the token and stopping the listener both end ListenLoop. A pending
    /// GetContextAsync then faults with an HttpListenerException or is cut off by WaitAsync.
    /// </summary>
    public void Stop()
    {
        _running = false;
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null;
    }

    // ==================== 请求处理 ====================

    private async Task ListenLoop(CancellationToken ct)
    {
        // The loop also ends on its own once the listener stops listening, even without
        // cancellation.
        while (!ct.IsCancellationRequested && _listener?.IsListening == true)
        {
            try
            {
                // WaitAsync lets cancellation interrupt a wait that GetContextAsync alone would
                // not observe.
                var ctx = await _listener.GetContextAsync().WaitAsync(ct);
                // Each request is handled concurrently and is not awaited, so a slow request never
                // blocks accepting the next one. Its errors are caught inside HandleRequest.
                _ = HandleRequest(ctx);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) { break; }
            catch (Exception) { }
        }
    }

    private async Task HandleRequest(HttpListenerContext ctx)
    {
        var response = ctx.Response;
        try
        {
            // The CORS headers are added before the OPTIONS check so that preflight replies carry
            // them too.
            response.AddHeader("Access-Control-Allow-Origin", "*");
            response.AddHeader("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type");

            // Preflight requests get 204 before any origin screening, because browsers send them
            // without a body.
            if (ctx.Request.HttpMethod == "OPTIONS")
            {
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            // 拒绝网页发来的请求：带非扩展 Origin 的请求，以及没有 Origin 但 Referer 是 web 页的请求。
            var origin = ctx.Request.Headers["Origin"];
            var referer = ctx.Request.Headers["Referer"];
            bool noOrigin = string.IsNullOrWhiteSpace(origin);
            bool refererIsWeb = !string.IsNullOrWhiteSpace(referer)
                && (referer.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || referer.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            if ((!noOrigin && !IsExtensionOrigin(origin)) || (noOrigin && refererIsWeb))
            {
                response.StatusCode = 403;
                await RespondJson(response, new { error = "只接受浏览器扩展的请求" });
                return;
            }

            if (ctx.Request.HttpMethod == "GET")
            {
                // GET /ping → 健康检查
                if (ctx.Request.Url?.AbsolutePath == "/ping")
                {
                    await RespondJson(response, new { ok = true, message = "知识库 API 已就绪" });
                    return;
                }
            }

            if (ctx.Request.HttpMethod == "POST")
            {
                // POST /kb/add → 添加前先查重（重复链接更新），否则新建
                if (ctx.Request.Url?.AbsolutePath == "/kb/add")
                {
                    await HandleAddToKb(ctx, response);
                    return;
                }
            }

            // Any method or path not matched above, including GET on /kb/add, falls through to
            // 404.
            response.StatusCode = 404;
            await RespondJson(response, new { error = "未知接口" });
        }
        catch (Exception ex)
        {
            // This is wrapped in its own try because RespondJson may already have closed the
            // response, and writing the status again would then throw.
            try
            {
                response.StatusCode = 500;
                await RespondJson(response, new { error = ex.Message });
            }
            catch { }
        }
    }

    /// <summary>/kb/add 处理：先查重 —— 重复则更新已有条目，否则新建。</summary>
    private static async Task HandleAddToKb(HttpListenerContext ctx, HttpListenerResponse response)
    {
        var ct = ctx.Request.ContentType;
        if (ct == null || !ct.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        {
            response.StatusCode = 415;
            await RespondJson(response, new { error = "Content-Type 必须是 application/json" });
            return;
        }

        string body;
        try { body = await ReadBodyLimitedAsync(ctx.Request, MaxBodyBytes); }
        catch (InvalidOperationException)
        {
            response.StatusCode = 413;
            // With the 2 MB cap, the integer division gives 2, so the message reads "正文超过 2MB 上限".
            await RespondJson(response, new { error = $"正文超过 {MaxBodyBytes / (1024 * 1024)}MB 上限" });
            return;
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Property names are matched case-insensitively, so "title" and "Title" both fill Title.
        var req = JsonSerializer.Deserialize<AddPageRequest>(body, options);
        if (req == null || string.IsNullOrWhiteSpace(req.Title))
        {
            response.StatusCode = 400;
            await RespondJson(response, new { error = "缺少标题" });
            return;
        }

        string content = req.Content ?? "";
        // When there is no content but there is a URL, a markdown link to the page becomes the
        // stored content. Duplicate checking and scope advice then work on that link.
        if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(req.Url))
            content = "[网页来源](" + req.Url + ")";

        var kb = KnowledgeBaseService.Instance;

        // 先查重：重复则更新已有条目，而不是再加一条
        var dup = kb.CheckDuplicate(req.Title, content, null, null);
        // On an exact duplicate, the existing item keeps its Id, Title and ScopeId, while content,
        // source, authors, tags and category are overwritten. The reply reports action "updated".
        if (dup.IsExact)
        {
            // 更新只改内容/元数据，已有条目的分区不改写。
            var existing = dup.Item!;
            existing.Content = content;
            existing.Source = req.Url;
            existing.Authors = req.Author ?? "";
            existing.Tags = SerializeTags(req.Tags);
            existing.CategoryPath = req.Category ?? "";
            kb.UpdateItem(existing);
            await RespondJson(response, new { ok = true, id = existing.Id, action = "updated",
                message = $"已更新: {existing.Title}（{dup.Reason}，分区沿用已有条目那一条，没有按元数据重判）" });
            return;
        }

        // A suspected duplicate does not stop creation; its Id and title only feed the notice
        // text. For example, a suspected match with Id 12 produces a notice naming #12, while no
        // match leaves suspectedId at 0 and the notice empty.
        long suspectedId = dup.IsSuspected ? dup.Item?.Id ?? 0 : 0;
        string suspectedTitle = dup.IsSuspected ? dup.Item?.Title ?? "" : "";

        var advice = KnowledgeScopeAdvisor.Advise(content, null, null, null, null, null);
        // 请求带了有效的 Scope 时按它分区，否则用建议的分区
        string scope = KnowledgeScopeKeys.IsValid(req.Scope) ? req.Scope! : advice.ScopeKey;
        var item = new KnowledgeItem
        {
            Title = req.Title,
            Content = content,
            Type = KnowledgeType.Document,
            Source = req.Url ?? "",
            Authors = req.Author ?? "",
            Tags = SerializeTags(req.Tags),
            CategoryPath = req.Category ?? "",
            ScopeId = kb.GetScopeId(scope)
        };
        var result = kb.AddItem(item);
        if (result != null)
        {
            // Embedding generation and the optional wiki compile run after the reply is sent.
            // Their failures are swallowed, so the client never learns of them.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await KnowledgeBaseService.ProcessPendingEmbeddingsAsync();
                    if (AssistantConfig.Load().AutoWikiEnabled)
                        await WikiCompilerService.CompileAllAsync();
                }
                catch { }
            });
            await RespondJson(response, new
            {
                ok = true,
                id = result.Id,
                action = "created",
                scope = KnowledgeScopeKeys.Normalize(scope),
                scope_source = KnowledgeScopeKeys.IsValid(req.Scope) ? "request" : (advice.HasSuggestion ? "metadata" : "default"),
                scope_basis = advice.Basis,
                notice = suspectedId > 0
                    ? $"标题与已有条目 #{suspectedId}「{suspectedTitle}」相同但内容不同，已新建保存，原条目未被覆盖"
                    : "",
                message = "已添加: " + result.Title
            });
        }
        else
        {
            response.StatusCode = 500;
            await RespondJson(response, new { error = "存入知识库失败" });
        }
    }

    /// <summary>判断 Origin 是否来自浏览器扩展（chrome-extension、moz-extension、safari-web-extension）。</summary>
    private static bool IsExtensionOrigin(string? origin) =>
        origin != null && (origin.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)
                           || origin.StartsWith("moz-extension://", StringComparison.OrdinalIgnoreCase)
                           || origin.StartsWith("safari-web-extension://", StringComparison.OrdinalIgnoreCase));

    /// <summary>分块读请求正文并硬上限累计字节数（Content-Length 头可以不发，必须按实际累计校验），
    /// 防止超大正文撑爆内存。</summary>
    private static async Task<string> ReadBodyLimitedAsync(HttpListenerRequest request, long limit)
    {
        // ContentLength64 is -1 when no length header is sent, so this early check only catches
        // declared sizes. The running total below enforces the cap in every case.
        if (request.ContentLength64 > limit)
            throw new InvalidOperationException("body too large");
        using var ms = new MemoryStream();
        var chunk = new byte[16 * 1024];
        long total = 0;
        int n;
        while ((n = await request.InputStream.ReadAsync(chunk, 0, chunk.Length)) > 0)
        {
            total += n;
            // A body of exactly 2,097,152 bytes (128 full 16 KB chunks) is accepted; one byte more
            // throws.
            if (total > limit)
                throw new InvalidOperationException("body too large");
            ms.Write(chunk, 0, n);
        }
        // The body is decoded with the request's declared encoding rather than always UTF-8.
        return request.ContentEncoding.GetString(ms.ToArray());
    }

    private static async Task RespondJson(HttpListenerResponse response, object data)
    {
        var json = JsonSerializer.Serialize(data);
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json; charset=utf-8";
        // Content length is set from the UTF-8 byte count, not the string length, so non-ASCII
        // text is measured correctly.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private static string SerializeTags(string? tagsText)
    {
        if (string.IsNullOrWhiteSpace(tagsText)) return "[]";
        // The input is split on ASCII commas, full-width commas, spaces and tabs, then trimmed and
        // de-duplicated in order. For example, "ml, nlp ml" becomes ["ml","nlp"]. Empty or
        // whitespace-only input yields "[]".
        return JsonSerializer.Serialize(tagsText.Split(new[] { ',', '，', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToArray(), TagJsonOptions);
    }

    /// <summary>
    /// Stop runs first and sets the listener to null, so the Close call that follows finds no
    /// listener to close.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        _listener?.Close();
    }

    /// <summary>
    /// Tags arrive as one delimited string and are turned into a JSON array by SerializeTags.
    /// </summary>
    private class AddPageRequest
    {
        public string Title { get; set; } = "";
        public string? Url { get; set; }
        public string? Content { get; set; }
        public string? Author { get; set; }
        public string? Tags { get; set; }
        public string? Category { get; set; }
        public string? Scope { get; set; }
    }
}
