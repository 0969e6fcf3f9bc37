// Stand-in for the LLM HTTP APIs that AcademicPaperAssistant calls: OpenAI-compatible chat completions
// (SSE stream and plain JSON), models list, embeddings, llama.cpp-style /health and /props, and the Anthropic
// messages API. No language model can be run here, so every answer is worked out from the request itself:
//   - tool calls: when tools are offered and the last message is the user's, each offered tool whose name the
//     message contains is called, with the JSON object written right after the name as its arguments
//     (`kb_search {"query":"graphene"}`), or {} when none follows;
//   - after tool results: a text that reports what each tool returned;
//   - JSON: when response_format asks for it, or (with no tools offered) a system or user prompt shows a JSON
//     example, an object of that shape filled from the user's text;
//   - numbered entries: when the user's text lists entries ("条目1:") and a prompt writes the answer's form with N
//     ("条目N: 分类路径" one line each, or "[条目N]" as separator with the prompt's "[label]" lines), an answer per entry
//     in that form, filled from each entry's own text;
//   - otherwise a text built from the last user message: its words, length and key terms;
//   - DashScope: /compatible-mode/v1/chat/completions is the same chat endpoint; the text-to-image task API
//     (/api/v1/services/aigc/text2image/image-synthesis, /api/v1/tasks/{id}) hands back a PNG drawn from the
//     prompt (colours from its hash, one band per word) at the requested size;
//   - reasoning_content unless thinking is switched off (chat_template_kwargs.enable_thinking=false or
//     thinking.type=disabled); embeddings are hashed word and character n-grams, L2-normalised.
// Options: --urls http://127.0.0.1:PORT, --model NAME (default local-model), --ctx N (context size, default
// 32768; a longer prompt gets llama.cpp's exceed_context_size_error), --api-key KEY (then /v1/* want it).
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var modelName = app.Configuration["model"] ?? "local-model";
var ctxSize = int.TryParse(app.Configuration["ctx"], out var ctxArg) && ctxArg > 0 ? ctxArg : 32768;
var apiKey = app.Configuration["api-key"] ?? "";
var started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

app.Use(async (http, next) =>
{
    var path = http.Request.Path;
    if (apiKey.Length > 0 && (path.StartsWithSegments("/v1") || path.StartsWithSegments("/compatible-mode") || path.StartsWithSegments("/api/v1"))
        && !path.StartsWithSegments("/v1/health"))
    {
        var bearer = http.Request.Headers.Authorization.ToString();
        var xKey = http.Request.Headers["x-api-key"].ToString();
        // Either header is accepted on any protected path. The OpenAI and DashScope APIs take the
        // key only as a Bearer token, and Anthropic's takes it as x-api-key.
        if (bearer != "Bearer " + apiKey && xKey != apiKey)
        {
            http.Response.StatusCode = 401;
            await Json.Write(http, path.StartsWithSegments("/v1/messages")
                ? Json.Obj(("type", "error"), ("error", Json.Obj(("type", "authentication_error"), ("message", "invalid x-api-key"))))
                : Json.Obj(("error", Json.Obj(("message", "Invalid API Key"), ("type", "authentication_error"), ("code", 401)))));
            return;
        }
    }
    await next();
});

app.MapGet("/health", () => Results.Json(new { status = "ok" }));
app.MapGet("/v1/health", () => Results.Json(new { status = "ok" }));
app.MapGet("/props", () => Results.Json(new
{
    n_ctx = ctxSize,
    model_alias = modelName,
    default_generation_settings = new { n_ctx = ctxSize, model = modelName }
}));
// Lists only the one configured model, while OpenAI's models endpoint lists every model the key
// can use.
app.MapGet("/v1/models", () => Results.Json(new
{
    @object = "list",
    data = new[] { new { id = modelName, @object = "model", created = started, owned_by = "ai-server" } }
}));

app.MapPost("/v1/embeddings", async (HttpContext http) =>
{
    var body = await Json.Read(http);
    // Any model name is accepted and echoed back, and without dimensions every vector has 768
    // entries. OpenAI rejects an unknown model, and each of its embedding models has its own
    // default size, for example 1536 for text-embedding-3-small.
    var dims = body?["dimensions"]?.GetValue<int>() ?? 768;
    var inputs = body?["input"] switch
    {
        JsonArray a => a.Select(x => x?.ToString() ?? "").ToList(),
        JsonNode n => new List<string> { n.ToString() },
        _ => new List<string>()
    };
    var data = new JsonArray();
    for (var i = 0; i < inputs.Count; i++)
        data.Add(Json.Obj(("object", "embedding"), ("index", i), ("embedding", new JsonArray(Embedder.Embed(inputs[i], dims).Select(v => (JsonNode)v).ToArray()))));
    var tokens = inputs.Sum(Text.EstimateTokens);
    await Json.Write(http, Json.Obj(("object", "list"), ("data", data), ("model", body?["model"]?.ToString() ?? modelName),
        ("usage", Json.Obj(("prompt_tokens", tokens), ("total_tokens", tokens)))));
});

RequestDelegate chatCompletions = async http =>
{
    // A body that is not a JSON object is answered as an empty request, whereas the real APIs
    // reject malformed JSON with a 400 error.
    var body = await Json.Read(http) ?? new JsonObject();
    var convo = Conversation.FromOpenAi(body);
    // PromptTokens is a character-count estimate, not a tokenizer count, so this limit check and
    // the usage figures only approximate what a real server reports.
    if (convo.PromptTokens > ctxSize)
    {
        http.Response.StatusCode = 400;
        await Json.Write(http, Json.Obj(("error", Json.Obj(("code", 400),
            ("message", $"the request exceeds the available context size ({ctxSize} tokens), try increasing it"),
            ("type", "exceed_context_size_error"), ("n_prompt_tokens", convo.PromptTokens), ("n_ctx", ctxSize)))));
        return;
    }
    var reply = Composer.Compose(convo);
    // The id is a hash of the request body, so identical requests get identical ids; real chat
    // completion ids differ on every call.
    var id = "chatcmpl-" + Text.Hash(body.ToJsonString()).ToString("x8");
    var model = body["model"]?.ToString() ?? modelName;
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var usage = Json.Obj(("prompt_tokens", convo.PromptTokens), ("completion_tokens", reply.Tokens),
        ("total_tokens", convo.PromptTokens + reply.Tokens));

    if (body["stream"]?.GetValue<bool>() != true)
    {
        var message = Json.Obj(("role", "assistant"), ("content", reply.Calls.Count > 0 && reply.Content.Length == 0 ? null : reply.Content));
        if (reply.Reasoning != null) message["reasoning_content"] = reply.Reasoning;
        if (reply.Calls.Count > 0)
            message["tool_calls"] = new JsonArray(reply.Calls.Select(c => (JsonNode)Json.Obj(("id", c.Id), ("type", "function"),
                ("function", Json.Obj(("name", c.Name), ("arguments", c.Arguments))))).ToArray());
        await Json.Write(http, Json.Obj(("id", id), ("object", "chat.completion"), ("created", created), ("model", model),
            ("choices", new JsonArray(Json.Obj(("index", 0), ("message", message), ("finish_reason", reply.FinishReason)))),
            ("usage", usage)));
        return;
    }

    http.Response.ContentType = "text/event-stream";
    http.Response.Headers.CacheControl = "no-cache";
    JsonObject Chunk(JsonObject delta, string? finish) => Json.Obj(("id", id), ("object", "chat.completion.chunk"),
        ("created", created), ("model", model), ("choices", new JsonArray(Json.Obj(("index", 0), ("delta", delta), ("finish_reason", finish)))));
    async Task Send(JsonNode node)
    {
        await http.Response.WriteAsync("data: " + node.ToJsonString(Json.Options) + "\n\n");
        await http.Response.Body.FlushAsync();
    }

    await Send(Chunk(Json.Obj(("role", "assistant"), ("content", "")), null));
    foreach (var piece in Text.Pieces(reply.Reasoning ?? ""))
        await Send(Chunk(Json.Obj(("reasoning_content", piece)), null));
    foreach (var piece in Text.Pieces(reply.Content))
        await Send(Chunk(Json.Obj(("content", piece)), null));
    for (var i = 0; i < reply.Calls.Count; i++)
    {
        var call = reply.Calls[i];
        await Send(Chunk(Json.Obj(("tool_calls", new JsonArray(Json.Obj(("index", i), ("id", call.Id), ("type", "function"),
            ("function", Json.Obj(("name", call.Name), ("arguments", ""))))))), null));
        foreach (var piece in Text.Pieces(call.Arguments))
            await Send(Chunk(Json.Obj(("tool_calls", new JsonArray(Json.Obj(("index", i), ("function", Json.Obj(("arguments", piece))))))), null));
    }
    await Send(Chunk(new JsonObject(), reply.FinishReason));
    if (body["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
        await Send(Json.Obj(("id", id), ("object", "chat.completion.chunk"), ("created", created), ("model", model),
            ("choices", new JsonArray()), ("usage", usage)));
    await http.Response.WriteAsync("data: [DONE]\n\n");
};
app.MapPost("/v1/chat/completions", chatCompletions);
// DashScope's OpenAI-compatible mode (image understanding sends image_url parts here).
app.MapPost("/compatible-mode/v1/chat/completions", chatCompletions);

// DashScope text-to-image task API: submit (async only), poll, then fetch the PNG drawn from the prompt.
var imageTasks = new System.Collections.Concurrent.ConcurrentDictionary<string, (string Prompt, int Width, int Height)>();
app.MapPost("/api/v1/services/aigc/text2image/image-synthesis", async (HttpContext http) =>
{
    var body = await Json.Read(http) ?? new JsonObject();
    if (http.Request.Headers["X-DashScope-Async"].ToString() != "enable")
    {
        http.Response.StatusCode = 403;
        await Json.Write(http, Json.Obj(("code", "AccessDenied"), ("message", "current user api does not support synchronous calls")));
        return;
    }
    var prompt = body["input"]?["prompt"]?.ToString() ?? "";
    if (prompt.Length == 0)
    {
        http.Response.StatusCode = 400;
        await Json.Write(http, Json.Obj(("code", "InvalidParameter"), ("message", "input.prompt is required")));
        return;
    }
    var size = (body["parameters"]?["size"]?.ToString() ?? "1024*1024").Split('*', 'x');
    int Side(int i) => size.Length == 2 && int.TryParse(size[i], out var v) ? Math.Clamp(v, 16, 2048) : 1024;
    var id = Guid.NewGuid().ToString();
    imageTasks[id] = (prompt, Side(0), Side(1));
    await Json.Write(http, Json.Obj(("request_id", Guid.NewGuid().ToString()),
        ("output", Json.Obj(("task_id", id), ("task_status", "PENDING")))));
});
app.MapGet("/api/v1/tasks/{id}", (HttpContext http, string id) =>
{
    // A known task reports SUCCEEDED on the first poll, and an unknown id gets UNKNOWN with status
    // 200. DashScope reports PENDING or RUNNING while the image is still being generated.
    if (!imageTasks.TryGetValue(id, out var task))
        return Json.Write(http, Json.Obj(("output", Json.Obj(("task_id", id), ("task_status", "UNKNOWN")))));
    var url = $"{http.Request.Scheme}://{http.Request.Host}/files/{id}.png";
    return Json.Write(http, Json.Obj(("request_id", Guid.NewGuid().ToString()), ("output", Json.Obj(("task_id", id),
        ("task_status", "SUCCEEDED"), ("results", new JsonArray(Json.Obj(("url", url), ("orig_prompt", task.Prompt))))))));
});
app.MapGet("/files/{name}", (string name) =>
    imageTasks.TryGetValue(Path.GetFileNameWithoutExtension(name), out var task)
        ? Results.Bytes(Png.Draw(task.Prompt, task.Width, task.Height), "image/png")
        : Results.NotFound());

app.MapPost("/v1/messages", async (HttpContext http) =>
{
    var body = await Json.Read(http) ?? new JsonObject();
    var convo = Conversation.FromAnthropic(body);
    if (convo.PromptTokens > ctxSize)
    {
        http.Response.StatusCode = 400;
        await Json.Write(http, Json.Obj(("type", "error"), ("error", Json.Obj(("type", "invalid_request_error"),
            ("message", $"prompt is too long: {convo.PromptTokens} tokens > {ctxSize} maximum (context window exceeded)")))));
        return;
    }
    var reply = Composer.Compose(convo);
    var id = "msg_" + Text.Hash(body.ToJsonString()).ToString("x8");
    var model = body["model"]?.ToString() ?? modelName;
    var stop = reply.Calls.Count > 0 ? "tool_use" : reply.FinishReason == "length" ? "max_tokens" : "end_turn";
    var blocks = new List<JsonObject>();
    // Thinking blocks here carry no signature, and no signature_delta is streamed, unlike
    // Anthropic's extended thinking output.
    if (reply.Reasoning != null) blocks.Add(Json.Obj(("type", "thinking"), ("thinking", reply.Reasoning)));
    if (reply.Content.Length > 0) blocks.Add(Json.Obj(("type", "text"), ("text", reply.Content)));
    foreach (var c in reply.Calls)
        blocks.Add(Json.Obj(("type", "tool_use"), ("id", "toolu_" + c.Id[5..]), ("name", c.Name), ("input", JsonNode.Parse(c.Arguments))));

    if (body["stream"]?.GetValue<bool>() != true)
    {
        await Json.Write(http, Json.Obj(("id", id), ("type", "message"), ("role", "assistant"), ("model", model),
            ("content", new JsonArray(blocks.ToArray<JsonNode>())), ("stop_reason", stop), ("stop_sequence", null),
            ("usage", Json.Obj(("input_tokens", convo.PromptTokens), ("output_tokens", reply.Tokens)))));
        return;
    }

    http.Response.ContentType = "text/event-stream";
    http.Response.Headers.CacheControl = "no-cache";
    async Task Event(string name, JsonObject data)
    {
        data["type"] = name;
        await http.Response.WriteAsync($"event: {name}\ndata: {data.ToJsonString(Json.Options)}\n\n");
        await http.Response.Body.FlushAsync();
    }

    // No ping events are sent at any point in this stream, unlike Anthropic's streaming API, which
    // interleaves them.
    await Event("message_start", Json.Obj(("message", Json.Obj(("id", id), ("type", "message"), ("role", "assistant"),
        ("model", model), ("content", new JsonArray()), ("stop_reason", null),
        ("usage", Json.Obj(("input_tokens", convo.PromptTokens), ("output_tokens", 0)))))));
    for (var i = 0; i < blocks.Count; i++)
    {
        var block = blocks[i];
        var type = block["type"]!.ToString();
        var start = type switch
        {
            "text" => Json.Obj(("type", "text"), ("text", "")),
            "thinking" => Json.Obj(("type", "thinking"), ("thinking", "")),
            _ => Json.Obj(("type", "tool_use"), ("id", block["id"]!.ToString()), ("name", block["name"]!.ToString()), ("input", new JsonObject()))
        };
        await Event("content_block_start", Json.Obj(("index", i), ("content_block", start)));
        var (deltaType, field, text) = type switch
        {
            "text" => ("text_delta", "text", block["text"]!.ToString()),
            "thinking" => ("thinking_delta", "thinking", block["thinking"]!.ToString()),
            _ => ("input_json_delta", "partial_json", block["input"]!.ToJsonString())
        };
        foreach (var piece in Text.Pieces(text))
            await Event("content_block_delta", Json.Obj(("index", i), ("delta", Json.Obj(("type", deltaType), (field, piece)))));
        await Event("content_block_stop", Json.Obj(("index", i)));
    }
    await Event("message_delta", Json.Obj(("delta", Json.Obj(("stop_reason", stop), ("stop_sequence", null))),
        ("usage", Json.Obj(("output_tokens", reply.Tokens)))));
    await Event("message_stop", new JsonObject());
});

app.Run();

/// <summary>One message of the request, reduced to what the answer is built from.</summary>
sealed record Msg(string Role, string Text, int Images, string? ToolCallId, List<(string Id, string Name)> Calls);

sealed record ToolCall(string Id, string Name, string Arguments);

sealed record Reply(string? Reasoning, string Content, List<ToolCall> Calls, string FinishReason, int Tokens);

/// <summary>The request in one shape for both APIs.</summary>
sealed class Conversation
{
    public List<Msg> Messages { get; } = new();
    public List<string> ToolNames { get; } = new();
    /// <summary>"auto", "none", "required", or a tool name the caller forces.</summary>
    public string ToolChoice { get; set; } = "auto";
    public bool WantsJson { get; set; }
    public JsonNode? Schema { get; set; }
    public bool Thinking { get; set; }
    public int? MaxTokens { get; set; }
    public int PromptTokens { get; set; }

    public static Conversation FromOpenAi(JsonObject body)
    {
        var c = new Conversation();
        foreach (var m in body["messages"] as JsonArray ?? new JsonArray())
        {
            if (m is not JsonObject o) continue;
            var (text, images) = ReadOpenAiContent(o["content"]);
            var calls = (o["tool_calls"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(t => (t["id"]?.ToString() ?? "", t["function"]?["name"]?.ToString() ?? "")).ToList();
            c.Messages.Add(new Msg(o["role"]?.ToString() ?? "user", text, images, o["tool_call_id"]?.ToString(), calls));
        }
        foreach (var t in body["tools"] as JsonArray ?? new JsonArray())
            if (t?["function"]?["name"]?.ToString() is { Length: > 0 } name) c.ToolNames.Add(name);
        c.ToolChoice = body["tool_choice"] switch
        {
            JsonObject o => o["function"]?["name"]?.ToString() ?? "auto",
            JsonNode n => n.ToString(),
            _ => "auto"
        };
        var format = body["response_format"]?["type"]?.ToString();
        c.WantsJson = format is "json_object" or "json_schema";
        c.Schema = body["response_format"]?["json_schema"]?["schema"];
        c.Thinking = body["chat_template_kwargs"]?["enable_thinking"]?.GetValue<bool>() != false
                     && body["thinking"]?["type"]?.ToString() != "disabled";
        c.MaxTokens = body["max_tokens"]?.GetValue<int>();
        c.PromptTokens = c.Messages.Sum(m => Text.EstimateTokens(m.Text) + 4 + m.Images * 256)
                         + Text.EstimateTokens(body["tools"]?.ToJsonString() ?? "");
        return c;
    }

    public static Conversation FromAnthropic(JsonObject body)
    {
        var c = new Conversation();
        var system = body["system"] switch
        {
            JsonArray a => string.Join("\n", a.Select(b => b?["text"]?.ToString() ?? "")),
            JsonNode n => n.ToString(),
            _ => ""
        };
        if (system.Length > 0) c.Messages.Add(new Msg("system", system, 0, null, new()));
        foreach (var m in body["messages"] as JsonArray ?? new JsonArray())
        {
            if (m is not JsonObject o) continue;
            var role = o["role"]?.ToString() ?? "user";
            if (o["content"] is not JsonArray blocks)
            {
                c.Messages.Add(new Msg(role, o["content"]?.ToString() ?? "", 0, null, new()));
                continue;
            }
            var text = new StringBuilder();
            var images = 0;
            var calls = new List<(string, string)>();
            foreach (var b in blocks.OfType<JsonObject>())
            {
                switch (b["type"]?.ToString())
                {
                    case "text": text.Append(b["text"]?.ToString()); break;
                    case "image": images++; break;
                    case "tool_use": calls.Add((b["id"]?.ToString() ?? "", b["name"]?.ToString() ?? "")); break;
                    case "tool_result":
                        var result = b["content"] is JsonArray parts
                            ? string.Concat(parts.Select(p => p?["text"]?.ToString() ?? ""))
                            : b["content"]?.ToString() ?? "";
                        c.Messages.Add(new Msg("tool", result, 0, b["tool_use_id"]?.ToString(), new()));
                        break;
                }
            }
            if (text.Length > 0 || images > 0 || calls.Count > 0)
                c.Messages.Add(new Msg(role, text.ToString(), images, null, calls));
        }
        foreach (var t in body["tools"] as JsonArray ?? new JsonArray())
            if (t?["name"]?.ToString() is { Length: > 0 } name) c.ToolNames.Add(name);
        c.ToolChoice = body["tool_choice"]?["type"]?.ToString() switch
        {
            "any" => "required",
            "tool" => body["tool_choice"]?["name"]?.ToString() ?? "auto",
            "none" => "none",
            _ => "auto"
        };
        c.Thinking = body["thinking"]?["type"]?.ToString() == "enabled";
        c.MaxTokens = body["max_tokens"]?.GetValue<int>();
        c.PromptTokens = c.Messages.Sum(m => Text.EstimateTokens(m.Text) + 4 + m.Images * 256)
                         + Text.EstimateTokens(body["tools"]?.ToJsonString() ?? "");
        return c;
    }

    private static (string Text, int Images) ReadOpenAiContent(JsonNode? content)
    {
        if (content is not JsonArray parts) return (content?.ToString() ?? "", 0);
        var text = new StringBuilder();
        var images = 0;
        foreach (var p in parts.OfType<JsonObject>())
        {
            if (p["type"]?.ToString() == "image_url") images++;
            else text.Append(p["text"]?.ToString());
        }
        return (text.ToString(), images);
    }
}

/// <summary>Builds the answer from the conversation: tool calls, tool-result report, JSON, or text.</summary>
static class Composer
{
    public static Reply Compose(Conversation c)
    {
        var last = c.Messages.LastOrDefault() ?? new Msg("user", "", 0, null, new());
        var user = c.Messages.LastOrDefault(m => m.Role == "user") ?? new Msg("user", "", 0, null, new());
        var words = Text.Words(user.Text);

        if (last.Role == "user" && c.ToolNames.Count > 0 && c.ToolChoice != "none")
        {
            var calls = FindToolCalls(c, user.Text);
            if (calls.Count > 0)
            {
                var reasoning = $"用户要求使用工具：{string.Join("、", calls.Select(x => x.Name))}。";
                return Finish(c, reasoning, "", calls, "tool_calls");
            }
        }

        if (last.Role == "tool")
        {
            var names = c.Messages.SelectMany(m => m.Calls).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().Name);
            var results = c.Messages.AsEnumerable().Reverse().TakeWhile(m => m.Role == "tool").Reverse()
                .Select(m => $"工具 {(m.ToolCallId != null && names.TryGetValue(m.ToolCallId, out var n) ? n : "结果")} 返回：{Text.Shorten(m.Text, 300)}");
            var text = $"针对「{Text.Shorten(user.Text, 80)}」，" + string.Join("\n", results);
            return Finish(c, "读取工具返回的结果并汇总。", text, new(), "stop");
        }

        if (c.WantsJson || c.ToolNames.Count == 0)
        {
            var shape = c.Schema != null ? null : FindJsonExample(c.Messages.Where(m => m.Role == "system").Append(user));
            if (c.Schema != null || shape != null || c.WantsJson)
            {
                var filled = c.Schema != null ? FillSchema(c.Schema, user.Text, words)
                    : shape != null ? FillExample(shape, "", user.Text, words)
                    : Json.Obj(("text", user.Text), ("keywords", new JsonArray(words.Select(w => (JsonNode)w).ToArray())));
                return Finish(c, "按要求的 JSON 结构作答，字段取自用户的原文。", filled!.ToJsonString(Json.Options), new(), "stop");
            }
            if (NumberedEntries(c, user.Text) is { } perEntry)
                return Finish(c, "按要求的格式逐条作答，内容取自各条目的原文。", perEntry, new(), "stop");
        }

        var body = new StringBuilder();
        body.Append(user.Text.Length > 0 ? $"收到你的 {user.Text.Length} 字消息：「{user.Text}」" : "没有收到文字内容。");
        if (user.Images > 0) body.Append($"（附 {user.Images} 张图片）");
        if (words.Count > 0) body.Append("\n要点：").Append(string.Join("、", words));
        var content = body.ToString();
        var finish = "stop";
        // max_tokens shortens only this plain-text answer. Tool calls, tool reports, JSON and
        // numbered answers are returned whole, whereas the real APIs cut any output at the limit.
        if (c.MaxTokens is { } max && max > 0 && Text.EstimateTokens(content) > max)
        {
            while (content.Length > 0 && Text.EstimateTokens(content) > max) content = content[..(content.Length * 9 / 10)];
            finish = "length";
        }
        return Finish(c, $"用户消息 {user.Text.Length} 字，复述并列出要点。", content, new(), finish);
    }

    private static Reply Finish(Conversation c, string reasoning, string content, List<ToolCall> calls, string finish)
        => new(c.Thinking ? reasoning : null, content, calls, finish,
            Text.EstimateTokens(content) + calls.Sum(x => Text.EstimateTokens(x.Name + x.Arguments)) + (c.Thinking ? Text.EstimateTokens(reasoning) : 0));

    /// <summary>
    /// Numbered entries: the user's text lists entries ("条目1:" / "Item 1:" at a line start) and a prompt writes the
    /// answer's form with N for the number. "条目N: 分类路径" asks one line per entry, the text after the colon being the
    /// entry's first key term; "[条目N]" alone is a separator, under which each "[label]" that starts a prompt line is
    /// written with one sentence of the entry. Null when the request has no such entries or form.
    /// </summary>
    private static string? NumberedEntries(Conversation c, string userText)
    {
        var heads = Regex.Matches(userText, @"(?m)^[ \t]*\[?(?:条目|[Ii]tem ?)(\d+)\]?[ \t]*[:：]?");
        if (heads.Count == 0) return null;
        var prompts = c.Messages.Where(m => m.Role == "system").Select(m => m.Text).Append(userText).ToList();
        var form = prompts.Select(t => Regex.Match(t, @"(\[?)(条目|[Ii]tem ?)N(\]?)([ \t]*[:：])?")).FirstOrDefault(m => m.Success);
        if (form == null) return null;
        var markers = prompts.SelectMany(t => Regex.Matches(t, @"(?m)^[ \t]*(\[[^\]\d\n]{1,12}\])").Select(m => m.Groups[1].Value))
            .Distinct().ToList();
        var sb = new StringBuilder();
        for (var i = 0; i < heads.Count; i++)
        {
            var end = i + 1 < heads.Count ? heads[i + 1].Index : userText.Length;
            var start = heads[i].Index + heads[i].Length;
            // Field labels at line starts ("标题: ...") are the prompt's, not the entry's.
            var entry = Regex.Replace(userText[start..end], @"(?m)^[ \t]*[^\s:：]{1,6}[:：][ \t]*", "").Trim();
            var head = form.Groups[1].Value + form.Groups[2].Value + heads[i].Groups[1].Value + form.Groups[3].Value;
            if (form.Groups[4].Success)
            {
                sb.Append(head).Append(": ").AppendLine(Text.Words(entry).FirstOrDefault() ?? Text.Shorten(entry, 40));
                continue;
            }
            sb.AppendLine(head);
            var sentences = Regex.Split(entry, @"(?<=[。！？.!?])\s*|\n+").Where(x => x.Trim().Length > 0).ToList();
            if (sentences.Count == 0) sentences.Add(entry);
            if (markers.Count == 0) sb.AppendLine(Text.Shorten(entry, 300));
            for (var k = 0; k < markers.Count; k++)
                sb.Append(markers[k]).Append(' ').AppendLine(Text.Shorten(sentences[k % sentences.Count].Trim(), 200));
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Each offered tool named in the user's text, in order of mention, with the JSON object after its name.</summary>
    private static List<ToolCall> FindToolCalls(Conversation c, string text)
    {
        var found = new List<(int At, ToolCall Call)>();
        foreach (var name in c.ToolNames)
        {
            if (c.ToolChoice is not ("auto" or "required") && c.ToolChoice != name) continue;
            var m = Regex.Match(text, $"(?<![A-Za-z0-9_]){Regex.Escape(name)}(?![A-Za-z0-9_])");
            if (!m.Success && c.ToolChoice != name) continue;
            var args = m.Success ? ArgumentsAfter(text, m.Index + m.Length) : "{}";
            found.Add((m.Success ? m.Index : int.MaxValue, new ToolCall("call_" + Text.Hash(name + args + c.Messages.Count).ToString("x8"), name, args)));
        }
        if (found.Count == 0 && c.ToolChoice == "required")
            found.Add((0, new ToolCall("call_" + Text.Hash(c.ToolNames[0] + c.Messages.Count).ToString("x8"), c.ToolNames[0], "{}")));
        return found.OrderBy(f => f.At).Select(f => f.Call).ToList();
    }

    private static string ArgumentsAfter(string text, int at)
    {
        while (at < text.Length && (char.IsWhiteSpace(text[at]) || text[at] is ':' or '：' or '(' or '（')) at++;
        var json = at < text.Length && text[at] == '{' ? Text.Balanced(text, at) : null;
        try
        {
            return json != null && JsonNode.Parse(json) is JsonObject o ? o.ToJsonString(Json.Options) : "{}";
        }
        catch (JsonException)
        {
            return "{}";
        }
    }

    /// <summary>The first JSON object or array (with content) written in these messages.</summary>
    private static JsonNode? FindJsonExample(IEnumerable<Msg> messages)
    {
        foreach (var m in messages)
        {
            for (var i = 0; i < m.Text.Length; i++)
            {
                if (m.Text[i] is not ('{' or '[')) continue;
                var candidate = Text.Balanced(m.Text, i);
                if (candidate == null) continue;
                try
                {
                    var node = JsonNode.Parse(candidate);
                    if (node is JsonObject { Count: > 0 } || node is JsonArray { Count: > 0 } a && a[0] is JsonObject { Count: > 0 }) return node;
                }
                catch (JsonException) { }
            }
        }
        return null;
    }

    private static JsonNode? FillExample(JsonNode? example, string key, string text, List<string> words) => example switch
    {
        JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, FillExample(kv.Value, kv.Key, text, words)))),
        JsonArray a when a.Count > 0 && a[0] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            => new JsonArray(words.Select(w => (JsonNode)w).ToArray()),
        JsonArray a => a.Count == 0 ? new JsonArray(words.Select(w => (JsonNode)w).ToArray()) : new JsonArray(FillExample(a[0], key, text, words)),
        JsonValue v when v.GetValueKind() == JsonValueKind.String => FillString(key, text, words),
        JsonValue v when v.GetValueKind() == JsonValueKind.Number => v.TryGetValue<double>(out var d) && d is > 0 and < 1
            ? Math.Round((Text.Hash(text) % 100) / 100.0, 2) : words.Count,
        JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => text.Length > 0,
        _ => null
    };

    private static JsonNode? FillSchema(JsonNode schema, string text, List<string> words)
    {
        if (schema["enum"] is JsonArray { Count: > 0 } options) return options[0]?.DeepClone();
        return schema["type"]?.ToString() switch
        {
            "object" => new JsonObject((schema["properties"] as JsonObject ?? new JsonObject())
                .Select(kv => KeyValuePair.Create(kv.Key, kv.Value == null ? null : FillSchema(kv.Value, text, words)))),
            "array" => schema["items"]?["type"]?.ToString() == "string"
                ? new JsonArray(words.Select(w => (JsonNode)w).ToArray())
                : new JsonArray(schema["items"] is { } items ? FillSchema(items, text, words) : null),
            "integer" or "number" => words.Count,
            "boolean" => text.Length > 0,
            _ => text
        };
    }

    private static JsonNode FillString(string key, string text, List<string> words)
    {
        var k = key.ToLowerInvariant();
        if (k.Contains("title") || k.Contains("name") || k.Contains("keyword") || k.Contains("tag") || k.Contains("type") || k.Contains("category"))
            return words.FirstOrDefault() ?? Text.Shorten(text, 40);
        return Text.Shorten(text, 300);
    }
}

static class Text
{
    /// <summary>Roughly one token per CJK character and per four other characters.</summary>
    public static int EstimateTokens(string s)
    {
        var ascii = s.Count(ch => ch < 128);
        return s.Length - ascii + (ascii + 3) / 4;
    }

    /// <summary>Up to five distinct key terms: Latin words of three letters or more, CJK runs of two or more (cut to eight).</summary>
    public static List<string> Words(string s) => Regex.Matches(s, @"[A-Za-z][A-Za-z0-9\-]{2,}|[\u4e00-\u9fff]{2,}")
        .Select(m => m.Value.Length > 8 && m.Value[0] >= '\u4e00' ? m.Value[..8] : m.Value)
        .Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();

    public static string Shorten(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>The balanced {...} or [...] starting at index start (strings respected), or null.</summary>
    public static string? Balanced(string s, int start)
    {
        var depth = 0;
        var inString = false;
        for (var i = start; i < s.Length; i++)
        {
            var ch = s[i];
            if (inString)
            {
                if (ch == '\\') i++;
                else if (ch == '"') inString = false;
                continue;
            }
            if (ch == '"') inString = true;
            else if (ch is '{' or '[') depth++;
            else if (ch is '}' or ']' && --depth == 0) return s[start..(i + 1)];
        }
        return null;
    }

    /// <summary>Stream pieces of a few text elements each, never splitting a surrogate pair.</summary>
    public static IEnumerable<string> Pieces(string s)
    {
        var e = StringInfo.GetTextElementEnumerator(s);
        var sb = new StringBuilder();
        while (e.MoveNext())
        {
            sb.Append(e.GetTextElement());
            if (sb.Length >= 6) { yield return sb.ToString(); sb.Clear(); }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    public static uint Hash(string s)
    {
        var h = 2166136261u;
        foreach (var ch in s) { h ^= ch; h *= 16777619u; }
        return h;
    }
}

static class Embedder
{
    /// <summary>Hashed word unigrams and character 1..3-grams, signed, L2-normalised.</summary>
    public static float[] Embed(string text, int dims)
    {
        var v = new float[Math.Max(1, dims)];
        var lower = text.ToLowerInvariant();
        void Add(string feature, float weight)
        {
            var h = Text.Hash(feature);
            v[h % (uint)v.Length] += (h & 0x80000000) != 0 ? -weight : weight;
        }
        foreach (Match w in Regex.Matches(lower, @"[\p{L}\p{N}]+")) Add("w:" + w.Value, 2f);
        for (var n = 1; n <= 3; n++)
            for (var i = 0; i + n <= lower.Length; i++)
                if (!char.IsWhiteSpace(lower[i])) Add("c:" + lower.Substring(i, n), 1f);
        var norm = MathF.Sqrt(v.Sum(x => x * x));
        if (norm > 0) for (var i = 0; i < v.Length; i++) v[i] /= norm;
        return v;
    }
}

static class Json
{
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static JsonObject Obj(params (string Key, object? Value)[] props)
    {
        var o = new JsonObject();
        foreach (var (k, v) in props)
            o[k] = v switch
            {
                null => null,
                JsonNode n => n,
                string s => s,
                int i => i,
                long l => l,
                bool b => b,
                double d => d,
                _ => JsonValue.Create(v.ToString())
            };
        return o;
    }

    public static async Task<JsonObject?> Read(HttpContext http)
    {
        try
        {
            return await JsonNode.ParseAsync(http.Request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static async Task Write(HttpContext http, JsonNode node)
    {
        http.Response.ContentType = "application/json; charset=utf-8";
        await http.Response.WriteAsync(node.ToJsonString(Options));
    }
}

/// <summary>A plain PNG made from the prompt: a background colour from its hash and one horizontal band per word.</summary>
static class Png
{
    public static byte[] Draw(string prompt, int width, int height)
    {
        var words = Text.Words(prompt);
        if (words.Count == 0) words.Add(prompt);
        var bg = Text.Hash(prompt);
        var raw = new byte[(width * 3 + 1) * height];
        for (var y = 0; y < height; y++)
        {
            var band = Text.Hash(words[y * words.Count / height]);
            var row = y * (width * 3 + 1);
            for (var x = 0; x < width; x++)
            {
                var c = x < width / 8 || x >= width - width / 8 ? bg : band;
                raw[row + 1 + x * 3] = (byte)(c >> 16);
                raw[row + 2 + x * 3] = (byte)(c >> 8);
                raw[row + 3 + x * 3] = (byte)c;
            }
        }
        using var ms = new MemoryStream();
        ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; ihdr[9] = 2; // 8-bit RGB
        Chunk(ms, "IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
        }
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        var crc = Crc(Crc(0xFFFFFFFFu, head.AsSpan(4)), data) ^ 0xFFFFFFFFu;
        var tail = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        s.Write(tail);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc;
    }
}
