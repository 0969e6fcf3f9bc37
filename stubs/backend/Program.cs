// Stand-in for the account backend the program calls at BackendApiClient.ApiBaseUrl (AP_API_BASE_URL).
// A plain stand-in: accounts come from --user account:password (repeatable) or POST /stub/users; sign-in
// hands out a random token. Points are billing: every account starts unpaid (0 points) and only
// POST /stub/points (a test's own call) sets a balance. Replies use the backend's {code,msg,data} shape.
// Start: dotnet run --project stubs/backend -- --urls http://127.0.0.1:5180 [--user demo:demo123] [--latest-version 1.1.0]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var accounts = new ConcurrentDictionary<string, Account>();
var tokens = new ConcurrentDictionary<string, string>();
var nextId = 0;
var latestVersion = builder.Configuration["latest-version"] ?? "1.1.0";
var usageLogs = new ConcurrentQueue<JsonElement>();
var experienceLines = 0;

for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--user" && args[i + 1].Split(':', 2) is [var name, var pwd])
        accounts[name] = new Account(Interlocked.Increment(ref nextId), name, pwd);
}

object Ok(object? data, string msg = "ok") => new { code = 1, msg, data };
object Fail(string msg, int code = 0) => new { code, msg, data = (object?)null };

Account? Caller(HttpRequest req) =>
    req.Headers.TryGetValue("token", out var t) && tokens.TryGetValue(t.ToString(), out var name)
        ? accounts.GetValueOrDefault(name) : null;

object UserInfo(Account a, string token = "") => new
{
    id = a.Id, username = a.Name, nickname = a.Name, email = "", mobile = "", avatar = "",
    token, can_use_custom_key = a.CanUseCustomKey ? 1 : 0
};

var api = app.MapGroup("/api");

// Connectivity check uses GET; sign-in is POST.
api.MapGet("/user/login", () => Results.Json(Fail("请使用 POST 登录")));
api.MapPost("/user/login", (JsonElement body) =>
{
    var name = body.TryGetProperty("account", out var a) ? a.GetString() ?? "" : "";
    var pwd = body.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
    if (!accounts.TryGetValue(name, out var account)) return Results.Json(Fail("账号不存在"));
    if (account.Password != pwd) return Results.Json(Fail("账号或密码错误"));
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = name;
    return Results.Json(Ok(new { userinfo = UserInfo(account, token) }, "登录成功"));
});

api.MapGet("/user/verify", (HttpRequest req) => Caller(req) is { } a
    ? Results.Json(Ok(new { user = UserInfo(a) }))
    : Results.Json(Fail("请先登录", 401)));

api.MapGet("/points/balance", (HttpRequest req) => Caller(req) is { } a
    ? Results.Json(Ok(new
    {
        total_points = a.Points, permanent_points = a.Points, monthly_points = 0,
        package_id = 0, package_expiretime = (string?)null, can_use_custom_key = a.CanUseCustomKey ? 1 : 0
    }))
    : Results.Json(Fail("请先登录", 401)));

// One point per started 1000 tokens.
static int PointsFor(int tokens) => (int)Math.Ceiling(Math.Max(0, tokens) / 1000d);

api.MapPost("/points/pre_check", (HttpRequest req, JsonElement body) =>
{
    if (Caller(req) is not { } a) return Results.Json(Fail("请先登录", 401));
    var need = PointsFor(body.TryGetProperty("estimated_tokens", out var t) ? t.GetInt32() : 0);
    var data = new { points_needed = need, current_points = a.Points };
    return Results.Json(a.Points >= need
        ? Ok(data)
        : new { code = 0, msg = "积分不足", data = (object?)data });
});

api.MapPost("/points/report_usage", (HttpRequest req, JsonElement body) =>
{
    if (Caller(req) is not { } a) return Results.Json(Fail("请先登录", 401));
    var need = PointsFor(body.TryGetProperty("token_count", out var t) ? t.GetInt32() : 0);
    lock (a)
    {
        if (a.Points < need) return Results.Json(Fail("积分不足"));
        a.Points -= need;
        return Results.Json(Ok(new { points_consumed = need, remaining_points = a.Points }));
    }
});

// No policy overrides are configured here, so the program keeps its built-in baseline.
api.MapGet("/ai/getPolicies", (HttpRequest req) => Caller(req) is null
    ? Results.Json(Fail("请先登录", 401))
    : Results.Json(Ok(new { version = 0, items = Array.Empty<object>() })));

api.MapPost("/logs/usage", (HttpRequest req, JsonElement body) =>
{
    if (Caller(req) is null) return Results.Json(Fail("请先登录", 401));
    usageLogs.Enqueue(body.Clone());
    return Results.Json(Ok(null));
});

api.MapPost("/experience/upload", (JsonElement body) =>
{
    var payload = body.TryGetProperty("payload", out var p) ? p.GetString() ?? "" : "";
    var lines = payload.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
    Interlocked.Add(ref experienceLines, lines);
    return Results.Json(Ok(new { received = lines, points_earned = 0 }));
});

// The template library is empty here.
api.MapGet("/format_template/list", () => Results.Json(Ok(Array.Empty<object>())));
api.MapGet("/format_template/get", (int id) => Results.Json(Fail("模板不存在")));

api.MapGet("/update/check", (HttpRequest req) => Results.Json(Ok(new
{
    version = latestVersion,
    update_time = DateTime.UtcNow.ToString("yyyy-MM-dd"),
    release_notes = $"版本 {latestVersion}",
    file_size_mb = 1.0,
    force_update = false,
    download_url = $"{req.Scheme}://{req.Host}/api/update/download/AcademicPaperAssistant-{latestVersion}-setup.exe"
})));
api.MapGet("/update/download/{file}", (string file) =>
    Results.File(new byte[1024 * 1024], "application/octet-stream", file));

// Stand-in controls, called only by tests and whoever runs the stand-in.
app.MapPost("/stub/users", (JsonElement body) =>
{
    var name = body.GetProperty("account").GetString()!;
    accounts[name] = new Account(Interlocked.Increment(ref nextId), name, body.GetProperty("password").GetString()!);
    return Results.Json(Ok(null));
});
app.MapPost("/stub/points", (JsonElement body) =>
{
    if (!accounts.TryGetValue(body.GetProperty("account").GetString()!, out var a)) return Results.Json(Fail("账号不存在"));
    a.Points = body.GetProperty("points").GetInt32();
    return Results.Json(Ok(new { total_points = a.Points }));
});

app.Run();

class Account(int id, string name, string password)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string Password { get; } = password;
    public int Points { get; set; }
    public bool CanUseCustomKey { get; set; }
}
