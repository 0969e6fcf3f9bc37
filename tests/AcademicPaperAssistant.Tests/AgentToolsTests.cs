using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Pages.Chat;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Features;
using Xunit;

namespace AcademicPaperAssistant.Tests;

// The agent tool handlers, called the way the agent loop calls them: ChatAgentToolService.ExecuteAsync(name, json),
// with the permission check of PermissionPolicy in front where the loop has one. The workspace is the data
// directory's own workspace/ (AP_DATA_DIR is a temporary folder); each test binds its own session and project.
// The scholarly APIs the web tools call are the stand-in's (ScholarApiFixture).
public class AgentToolsTests : IClassFixture<ScholarApiFixture>
{
    /// <summary>
    /// The anonymous object's property names become the JSON keys the tool reads, for example new {
    /// filepath = "a.md" } becomes {"filepath":"a.md"}.
    /// </summary>
    private static Task<string> Run(string tool, object args) =>
        ChatAgentToolService.ExecuteAsync(tool, JsonSerializer.Serialize(args));

    /// <summary>
    /// Starts a session of its own in the test's flow (the scope lives in an AsyncLocal, so it is set here and not
    /// inside an async helper) and binds a fresh project, as project_create does for the agent.
    /// </summary>
    private static Task<string> NewProjectAsync()
    {
        // The Guid "N" format has no hyphens, so [..8] keeps eight hex digits and gives an id such
        // as t-3f9a01bc; each test thereby gets a session of its own.
        ChatAgentToolService.CurrentSessionId = "t-" + Guid.NewGuid().ToString("N")[..8];
        // The returned name lets callers build absolute paths into the project's folder for direct
        // file checks.
        return CreateProjectAsync("proj-" + Guid.NewGuid().ToString("N")[..6]);
    }

    private static async Task<string> CreateProjectAsync(string name)
    {
        // Fails at once unless creation reported 已创建, so no later step runs against an unbound
        // project.
        Assert.Contains("已创建", await Run("project_create", new { name }));
        return name;
    }

    [Fact]
    public async Task FsWrite_ThenFsRead_ReturnsTheText()
    {
        var project = await NewProjectAsync();
        // The relative path notes/a.md must land inside the active project, and the text mixes
        // Chinese and ASCII lines so both must survive the round trip.
        var write = await Run("fs_write", new { filepath = "notes/a.md", content = "第一行\nsecond line" });
        Assert.DoesNotContain("错误", write);
        // The expected path is built from the workspace folder plus the project name, which proves
        // the handler resolved the relative path against the bound project.
        Assert.True(File.Exists(Path.Combine(WorkspaceService.GetWorkspaceDir(), project, "notes", "a.md")));

        var read = await Run("fs_read", new { filepath = "notes/a.md" });
        Assert.Contains("第一行", read);
        Assert.Contains("second line", read);
    }

    [Fact]
    public async Task FsEdit_ReplacesAUniqueString_AndRefusesAnAmbiguousOne()
    {
        await NewProjectAsync();
        await Run("fs_write", new { filepath = "e.txt", content = "alpha beta alpha" });

        // alpha occurs twice in the file, so the edit is refused with the number of matches and
        // the next read shows the text unchanged.
        var ambiguous = await Run("fs_edit", new { filepath = "e.txt", old_string = "alpha", new_string = "x" });
        Assert.Contains("匹配了 2 处", ambiguous);
        Assert.Contains("alpha beta alpha", await Run("fs_read", new { filepath = "e.txt" }));

        // beta occurs exactly once, so the replacement goes through and only that occurrence
        // changes.
        var unique = await Run("fs_edit", new { filepath = "e.txt", old_string = "beta", new_string = "gamma" });
        Assert.Contains("已替换", unique);
        Assert.Contains("alpha gamma alpha", await Run("fs_read", new { filepath = "e.txt" }));
    }

    [Fact]
    public async Task PathsWithDotDotOrOutsideTheWorkspace_AreRefused()
    {
        await NewProjectAsync();
        // ../../escape.txt climbs above the project and the workspace, so the handler itself
        // refuses it; the read of ../secret.txt shows reads get the same PATH_OUTSIDE_WORKSPACE
        // code.
        var traversal = await Run("fs_write", new { filepath = "../../escape.txt", content = "x" });
        Assert.Contains("PATH_OUTSIDE_WORKSPACE", traversal);
        Assert.Contains("PATH_OUTSIDE_WORKSPACE", await Run("fs_read", new { filepath = "../secret.txt" }));

        // An absolute path outside the workspace is stopped by the permission check the loop runs first.
        var outside = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "outside-" + Guid.NewGuid().ToString("N"), "x.txt");
        // The random folder under the user profile is not expected to exist beforehand; with
        // WorkspaceWrite and a null elevation callback the policy returns Deny, and the
        // File.Exists check confirms nothing was written.
        var policy = new PermissionPolicy(PermissionLevel.WorkspaceWrite);
        var outcome = await policy.AuthorizeAsync("fs_write", JsonSerializer.Serialize(new { filepath = outside, content = "x" }), null);
        Assert.Equal(PermissionOutcome.Deny, outcome);
        Assert.False(File.Exists(outside));
    }

    [Fact]
    public async Task FsRead_OfAFileOutsideTheWorkspaceNamedAsFile_NeedsTheUsersApproval()
    {
        // fs_read takes its path as file= too, as small models write it.
        var outside = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "outside-" + Guid.NewGuid().ToString("N"), "x.txt");
        // With a null callback no approval can be given, so a path that needs approval ends as
        // Deny; this proves the file key is checked just like filepath.
        var policy = new PermissionPolicy(PermissionLevel.WorkspaceWrite);
        Assert.Equal(PermissionOutcome.Deny, await policy.AuthorizeAsync("fs_read", JsonSerializer.Serialize(new { file = outside }), null));
    }

    [Fact]
    public async Task FsLsAndRunScript_WithoutAPath_UseTheWorkspaceAndTheActiveProject()
    {
        // The flat listing is of the search root, so the new project's folder name must appear in
        // it.
        var project = await NewProjectAsync();
        // fs_ls lists the folder fs_glob and fs_grep search, which holds the project's folder.
        Assert.Contains(project, await Run("fs_ls", new { mode = "flat" }));
        // run_script given only a bare file name finds exp.py in the active project, and the reply
        // starts with the ✅ 脚本文件 marker.
        await Run("fs_write", new { filepath = "exp.py", content = "print('hi')" });
        Assert.Contains("✅ 脚本文件", await Run("run_script", new { command = "exp.py" }));
    }

    [Fact]
    public async Task FsVersionsDiff_WithoutA_ComparesTheEarliestSnapshot()
    {
        // Two writes to the same file leave the first text as snapshot v001; with no a argument
        // the diff runs from that earliest snapshot to the current text.
        await NewProjectAsync();
        await Run("fs_write", new { filepath = "v.md", content = "first" });
        await Run("fs_write", new { filepath = "v.md", content = "second" });
        var diff = await Run("fs_versions", new { filepath = "v.md", action = "diff" });
        Assert.Contains("v001 → current", diff);
        Assert.Contains("first → second", diff);
    }

    [Fact]
    public async Task NotebookEdit_ReplacesACell_AndKeepsTheNotebookValid()
    {
        var project = await NewProjectAsync();
        // The notebook is written straight to disk and handed to the tool as an absolute path, not
        // a project-relative one.
        var path = Path.Combine(WorkspaceService.GetWorkspaceDir(), project, "nb.ipynb");
        File.WriteAllText(path, """
            {"cells": [{"cell_type": "code", "source": ["a = 1\n", "print(a)"], "metadata": {}, "outputs": [], "execution_count": null},
                       {"cell_type": "markdown", "source": ["# 结果"], "metadata": {}}],
             "metadata": {"kernelspec": {"name": "python3"}}, "nbformat": 4, "nbformat_minor": 5}
            """);
        // Only cell 0 is replaced; the checks below show cell 1, the kernelspec metadata and
        // nbformat 4 all survive the rewrite unchanged.
        var result = await Run("notebook_edit", new { notebook_path = path, cell_index = 0, new_source = "b = 2", edit_mode = "replace" });
        Assert.Contains("已更新", result);

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var cells = doc.RootElement.GetProperty("cells");
        // A one-line new source becomes a one-element source array without a trailing newline.
        Assert.Equal(new[] { "b = 2" }, cells[0].GetProperty("source").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("# 结果", cells[1].GetProperty("source")[0].GetString());
        Assert.Equal("python3", doc.RootElement.GetProperty("metadata").GetProperty("kernelspec").GetProperty("name").GetString());
        Assert.Equal(4, doc.RootElement.GetProperty("nbformat").GetInt32());
    }

    [Fact]
    public async Task NotebookEdit_KeepsEachLineEndOfTheNewSource()
    {
        var project = await NewProjectAsync();
        var path = Path.Combine(WorkspaceService.GetWorkspaceDir(), project, "lines.ipynb");
        File.WriteAllText(path, """{"cells": [{"cell_type": "code", "source": ["a = 1"], "metadata": {}}], "metadata": {}, "nbformat": 4}""");
        // No edit_mode is given, yet the cell's source is replaced, as the assertion below shows.
        await Run("notebook_edit", new { notebook_path = path, cell_index = 0, new_source = "import math\nx = math.sqrt(25)\nprint(x)" });

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var source = doc.RootElement.GetProperty("cells")[0].GetProperty("source").EnumerateArray().Select(e => e.GetString());
        // Each line keeps its \n except the last, which is how Jupyter stores a cell's source:
        // three lines give three entries and only print(x) lacks the newline.
        Assert.Equal(new[] { "import math\n", "x = math.sqrt(25)\n", "print(x)" }, source);
    }

    [Fact]
    public async Task ScheduleAdd_WithTheOtherFieldSentEmpty_TakesIntervalMinutes()
    {
        var name = "null-cron-" + Guid.NewGuid().ToString("N")[..6];
        try
        {
            // The $$ raw string makes {{name}} the interpolation hole so the JSON's single braces
            // stay literal, and cron is sent as an explicit null beside interval_minutes; the
            // schedule must still be created on the 30-minute interval.
            var added = await ChatAgentToolService.ExecuteAsync("schedule_add", $$"""{"name":"{{name}}","prompt":"汇总","cron":null,"interval_minutes":30}""");
            Assert.Contains("已创建", added);
            // Get returns the stored schedule by name; the ! relies on the add having succeeded,
            // and the finally removes the entry even when an assertion fails.
            Assert.Equal(TimeSpan.FromMinutes(30), AgentScheduler.Get(name)!.Interval);
        }
        finally { AgentScheduler.Remove(name); }
    }

    [Fact]
    public async Task ScheduleAdd_TakesTheOfferedArguments_ReportsAnUnparsedTime_AndIsReachedThroughToolCall()
    {
        var id = Guid.NewGuid().ToString("N")[..6];
        try
        {
            Assert.Contains("已创建", await Run("schedule_add", new { name = "every-" + id, prompt = "汇总新文献", interval_minutes = 30 }));
            Assert.Equal(TimeSpan.FromMinutes(30), AgentScheduler.Get("every-" + id)!.Interval);

            // tool_call dispatches to the handler named by name and passes arguments on as that
            // handler's JSON, so enabled = false must reach the new schedule.
            var viaToolCall = await Run("tool_call", new { name = "schedule_add", arguments = new { name = "cron-" + id, prompt = "周报", cron = "0 9 * * 1", enabled = false } });
            Assert.Contains("已创建", viaToolCall);
            Assert.False(AgentScheduler.Get("cron-" + id)!.Enabled);

            // A cron text that cannot be parsed yields the 无法解析触发时间 reply instead of a schedule.
            Assert.Contains("无法解析触发时间", await Run("schedule_add", new { name = "bad-" + id, prompt = "x", cron = "whenever" }));
        }
        finally
        {
            // Cleans up every name the test may have created under its id, whichever assertion
            // stopped it.
            foreach (var prefix in new[] { "every-", "cron-", "bad-" }) AgentScheduler.Remove(prefix + id);
        }
    }

    [Fact]
    public async Task ProjectCreate_ThenProjectSwitch_ChangesTheActiveProject()
    {
        var first = await NewProjectAsync();
        // project_create makes the new project active, so the second creation moves
        // ActiveProjectName away from first.
        Assert.Equal(first, WorkspaceService.ActiveProjectName);
        var second = await CreateProjectAsync("other-" + Guid.NewGuid().ToString("N")[..6]);
        Assert.Equal(second, WorkspaceService.ActiveProjectName);

        var switched = await Run("project_switch", new { name = first });
        Assert.Contains("已切换", switched);
        Assert.Equal(first, WorkspaceService.ActiveProjectName);
        // After the switch, GetEffectiveDir is the project's folder under the workspace, the base
        // that relative tool paths resolve against.
        Assert.Equal(Path.Combine(WorkspaceService.GetWorkspaceDir(), first), WorkspaceService.GetEffectiveDir());
        // A fresh Guid in the name guarantees no such project exists, so the reply must carry 未找到.
        Assert.Contains("未找到", await Run("project_switch", new { name = "no-such-project-" + Guid.NewGuid() }));
    }

    [Fact]
    public async Task TodoWrite_ThenTodoRead_ReturnsTheItems()
    {
        await NewProjectAsync();
        // A plan of several steps needs a confirmed plan first: exit_plan_mode marks it once the user clicks
        // "确认执行" on its review page, which can't open here, so the test marks it as that click does.
        var gated = await Run("todo_write", new { todos = new[] { new { subject = "读文献" }, new { subject = "写综述" } } });
        Assert.Contains("方案确认门禁", gated);

        // The confirmation is keyed by the session id NewProjectAsync set, so it only applies to
        // this test's session.
        Services.Agent.Tools.PlanConfirmedStore.MarkConfirmed(ChatAgentToolService.CurrentSessionId!);
        var write = await Run("todo_write", new { todos = new[] { new { subject = "读文献" }, new { subject = "写综述" } } });
        Assert.DoesNotContain("错误", write);

        var read = await Run("todo_read", new { });
        Assert.Contains("读文献", read);
        Assert.Contains("写综述", read);
    }

    [Fact]
    public async Task RunPython_ReturnsTheOutput_AndAFailingScriptReturnsItsError()
    {
        await NewProjectAsync();
        // 6 * 7 is printed as answer 42, and a clean run reports exit code 0 as 退出码 0.
        var ok = await Run("run_python", new { script = "x = 6 * 7\nprint('answer', x)", purpose = "乘法" });
        Assert.Contains("退出码 0", ok);
        Assert.Contains("answer 42", ok);

        // The script prints before raising, so a failed run must still carry the traceback's final
        // ValueError line in its reply.
        var failed = await Run("run_python", new { script = "print('before')\nraise ValueError('boom')" });
        Assert.Contains("脚本运行失败", failed);
        Assert.Contains("ValueError: boom", failed);
    }

    [Fact]
    public async Task RunPython_PipInstallIsBlockedAndRiskyScriptsNeedApproval()
    {
        var policy = new PermissionPolicy(PermissionLevel.FullAccess);
        var detail = new PermissionDecisionDetail();
        var pip = JsonSerializer.Serialize(new { script = "import subprocess\nsubprocess.run(['pip', 'install', 'x'])" });
        // Even at FullAccess, and with a callback that would allow once, a script invoking pip
        // install is denied and BlockReason names pip, so approval cannot lift this block.
        Assert.Equal(PermissionOutcome.Deny, await policy.AuthorizeAsync("run_python", pip, _ => Task.FromResult(PermissionElevationChoice.AllowOnce), detail));
        Assert.Contains("pip", detail.BlockReason);

        PermissionRequest? asked = null;
        var risky = JsonSerializer.Serialize(new { script = "import shutil\nshutil.rmtree('/tmp/x')" });
        // shutil.rmtree is treated as risky: the policy asks through the callback with Risks
        // including 危险命令, and the callback's Deny becomes the outcome.
        var outcome = await policy.AuthorizeAsync("run_python", risky, r => { asked = r; return Task.FromResult(PermissionElevationChoice.Deny); });
        Assert.Equal(PermissionOutcome.Deny, outcome);
        Assert.Contains("危险命令", asked!.Risks);

        var plain = JsonSerializer.Serialize(new { script = "print(sum(range(10)))" });
        // A script with no flagged call is allowed without asking, so the null callback is never
        // needed.
        Assert.Equal(PermissionOutcome.Allow, await policy.AuthorizeAsync("run_python", plain, null));
    }

    [Fact]
    public async Task CheckEnvironment_WithARuntimeMissing_GivesTheChatItsInstallCard()
    {
        // The start registers the local tools; the runtime settings name built-in Node.js, which is not deployed here.
        Services.MCP.Tools.ToolRegistry.Initialize();
        // Saving PythonSource = system while Node.js stays on its built-in source makes the check
        // report a missing runtime.
        new RuntimeEnvironmentConfig { PythonSource = "system" }.Save();
        try
        {
            var output = await Run("tool_check_environment", new { });
            // The check's output is wrapped as the turn's only tool call record so
            // BuildActionCards sees it as the chat would; exactly one card must result, pointing
            // at skill_management.
            var turn = new TurnResult { ToolCallRecords = { new ToolCallRecord { ToolName = "tool_check_environment", Output = output } } };
            var card = Assert.Single(ChatActionCardBuilder.BuildActionCards(turn, "环境检查完成"));
            Assert.Contains("path = skill_management", card.ToString());
        }
        finally { new RuntimeEnvironmentConfig { NodeSource = "system" }.Save(); }
    }

    [Fact]
    public async Task ConfigGet_ReturnsTheTuningValues()
    {
        // The compression section echoes the live AgentTuningConfig.Instance values, so the
        // expected text is built from them instead of fixed numbers.
        var text = await Run("config_get", new { key = "compression" });
        Assert.Contains($"CompactTokenThreshold): {AgentTuningConfig.Instance.CompactTokenThreshold}", text);
        Assert.Contains($"MaxIterations): {AgentTuningConfig.Instance.MaxIterations}", text);
    }

    [Fact]
    public async Task FsMv_OntoItsOwnPath_KeepsTheFile()
    {
        // A note the user put in the project (fs_write would make it a recent deliverable, which asks first).
        var project = await NewProjectAsync();
        var path = Path.Combine(WorkspaceService.GetWorkspaceDir(), project, "notes", "keep.md");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The note is written directly to disk, so no tool has recorded it before the moves.
        File.WriteAllText(path, "保留的笔记");

        // Moving files into the folder they already sit in, alone or in a batch.
        await Run("fs_mv_batch", new { sources = "notes/keep.md", dest_dir = "notes" });
        Assert.True(File.Exists(path));
        await Run("fs_mv", new { source = "notes/keep.md", dest = "notes/keep.md" });
        Assert.Contains("保留的笔记", File.ReadAllText(path));
    }

    [Fact]
    public async Task TodoUpdate_WithoutAStatus_KeepsTheStoredStatus()
    {
        await NewProjectAsync();
        var sid = ChatAgentToolService.CurrentSessionId!;
        Services.Agent.Tools.PlanConfirmedStore.MarkConfirmed(sid);
        await Run("todo_write", new { todos = new[] { new { subject = "读文献" }, new { subject = "写综述" } } });
        var id = Services.Agent.Tools.TodoStore.Get(sid)[0].Id;

        // The first update sets a status without a subject and the second a subject without a
        // status; the second must not reset the completed status, and the untouched second item
        // stays pending.
        await Run("todo_write", new { action = "update", todos = new[] { new { id, status = "completed" } } });
        await Run("todo_write", new { action = "update", todos = new[] { new { id, subject = "精读文献" } } });

        var items = Services.Agent.Tools.TodoStore.Get(sid);
        Assert.Equal(("精读文献", "completed"), (items[0].Subject, items[0].Status));
        Assert.Equal("pending", items[1].Status);
    }

    [Fact]
    public async Task ReadImageText_TwoCallsAtOnce_BothWaitForTheEngine()
    {
        var project = await NewProjectAsync();
        File.WriteAllBytes(Path.Combine(WorkspaceService.GetWorkspaceDir(), project, "scan.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));

        // The second call comes while the first is still loading the OCR engine.
        var first = Run("read_image_text", new { image_path = "scan.png", with_boxes = "true" });
        // The first call is started but not awaited, so both overlap while the OCR engine loads;
        // equal replies show the second waited for the engine instead of returning early.
        var second = await Run("read_image_text", new { image_path = "scan.png", with_boxes = "true" });
        Assert.Equal(await first, second);
    }

    [Fact]
    public async Task WebDownload_OfADoiWithNoOpenAccessPdf_SavesNothingAndReportsNoSuccess()
    {
        var project = await NewProjectAsync();
        // For a DOI with no open-access PDF the reply must not report 已下载, and the project's pdfs
        // folder must not even be created.
        var result = await Run("web_download", new { url = "https://doi.org/10.1038/nature14539" });

        Assert.DoesNotContain("已下载", result);
        Assert.False(Directory.Exists(Path.Combine(WorkspaceService.GetWorkspaceDir(), project, "pdfs")));
    }
}
