/*
 * Runs the agent chat path end to end against a local AI server process that a shared class
 * fixture starts. The fixture saves a custom provider into ApiSettings and registers it as the
 * default in both AiProviderFactory and AppServiceProvider. On dispose it waits for pending memory
 * embeddings, switches the settings back to platform mode and puts back the earlier provider. Each
 * test resolves ChatSessionService, creates a session and sends messages through SendAsync, then
 * checks the streamed chunks, the TurnResult and the messages stored for the session. The tests
 * cover permission refusal, compaction, provider switching, the system prompt, slash commands,
 * cron scheduling and compaction when the summary call fails.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>The ai-server stand-in as the custom provider, with a context large enough for the agent's prompts.</summary>
public sealed class AgentServerFixture : IDisposable
{
    /// <summary>
    /// The server listens on a free port with a 200000-token context, the same figure the provider
    /// config below gives as MaxContextTokens.
    /// </summary>
    public AiServerProcess Server { get; } = AiServerProcess.Start(AiServerProcess.FreePort(), "--model", AiServerFixture.Model, "--ctx", "200000");
    /// <summary>
    /// Field initializers run before the constructor body, so this captures whatever default
    /// provider existed before the custom one replaces it. It is null when nothing was configured,
    /// and Dispose then clears the factory instead of restoring a provider.
    /// </summary>
    private readonly IAiProvider? _previous = AiProviderFactory.IsConfigured ? AiProviderFactory.Default : null;

    public AgentServerFixture()
    {
        // As the API settings page saves a custom endpoint and App.ReapplyProvidersAsync rebuilds the default provider.
        var cfg = new ProviderConfig
        {
            Id = "custom-agent", DisplayName = "本机服务", BaseUrl = Server.BaseUrl, SelectedModel = AiServerFixture.Model,
            Protocol = ApiProtocolType.OpenAiChat, SupportsToolCall = true, MaxContextTokens = 200000,
        };
        var settings = ApiSettings.Load();
        // Removing any entry with the same Id before adding it keeps a single custom-agent entry,
        // even when an earlier run already saved one.
        settings.Providers.RemoveAll(p => p.Id == cfg.Id);
        settings.Providers.Add(cfg);
        settings.KeySource = ApiSettings.ModeCustom;
        settings.DefaultProviderId = cfg.Id;
        settings.Save();
        // Reloading the settings just saved lets GetActiveCustomProvider read the custom mode and
        // default id from what was written. The provider goes into the factory first and is then
        // handed to AppServiceProvider, so services resolved afterwards use it.
        AiProviderFactory.Register(new OpenAiProvider(ApiSettings.Load().GetActiveCustomProvider()!), asDefault: true);
        AppServiceProvider.RegisterAiProvider(AiProviderFactory.Default);
    }

    public void Dispose()
    {
        // The turns' memory writes are embedded in the background: let that finish before other tests use the memory store.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (MemoryEmbeddingIndex.PendingCount > 0 && DateTime.UtcNow < until) Thread.Sleep(50);
        // Only the key source goes back to platform mode; the custom-agent entry stays in the
        // saved Providers list.
        var settings = ApiSettings.Load();
        settings.KeySource = ApiSettings.ModePlatform;
        settings.Save();
        // With no earlier default the factory is emptied. Otherwise the earlier provider is
        // registered in both places, in the same order the constructor used.
        if (_previous == null) AiProviderFactory.Clear();
        else
        {
            AiProviderFactory.Register(_previous, asDefault: true);
            AppServiceProvider.RegisterAiProvider(_previous);
        }
        // The server stops last, once no registered provider points at it any more.
        Server.Dispose();
    }
}

/// <summary>Agent jobs from the chat panel: ChatPage hands each message to ChatSessionService.SendMessageWithAgentAsync.</summary>
public class AgentTests : IClassFixture<AgentServerFixture>, IDisposable
{
    /// <summary>
    /// xUnit builds the class fixture before constructing this class, so the service is resolved
    /// after the custom provider is registered.
    /// </summary>
    private readonly ChatSessionService _chat = AppServiceProvider.GetService<ChatSessionService>();
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("apa-agent-").FullName;

    public AgentTests(AgentServerFixture _) { }

    public void Dispose()
    {
        // Clears a prompter a test may have set, so a deny answer is not left on the service for
        // later tests.
        _chat.PermissionPrompter = null;
        // An IOException is swallowed, so a file still in use cannot fail the test during cleanup.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Sends with a fixed system prompt and no cancellation. Chunks and statuses are collected only
    /// when a list is passed, and the second callback's values are dropped.
    /// </summary>
    private Task<TurnResult> SendAsync(string sessionId, string message, List<string>? chunks = null, List<string>? statuses = null) =>
        _chat.SendMessageWithAgentAsync(sessionId, message, "你是论文写作助手。",
            c => chunks?.Add(c), _ => { }, s => statuses?.Add(s), CancellationToken.None);

    [Fact]
    public async Task Turn_StreamsAnswerFromUsersWords_AndSavesItInChatDb()
    {
        var session = _chat.CreateSession();
        var chunks = new List<string>();

        var result = await SendAsync(session.Id, "请概述石墨烯导热性能的研究进展", chunks);

        // The topic word has to show up both in the streamed chunks and in FinalContent.
        Assert.Contains("石墨烯", string.Concat(chunks));
        Assert.Contains("石墨烯", result.FinalContent);
        var saved = _chat.GetMessages(session.Id);
        // The user message is stored exactly as it was sent.
        Assert.Equal("请概述石墨烯导热性能的研究进展", saved.First(m => m.Role == "user").Content);
        Assert.Contains(saved, m => m.Role == "assistant" && m.Content.Contains("石墨烯"));
    }

    [Fact]
    public async Task ToolCallReply_RunsTheTool_AndFeedsItsResultBackForTheFinalAnswer()
    {
        var file = Path.Combine(_dir, "notes.md");
        // A distinctive sample code in the file lets the assertions tell the tool's output apart
        // from the model's own wording.
        File.WriteAllText(file, "实验记录：样品编号 QX-4471 的热导率为 5300 W/mK。");
        var session = _chat.CreateSession();
        var statuses = new List<string>();

        // The message is a tool name followed by JSON arguments. Serialize quotes the path and
        // escapes it, for example backslashes in Windows paths.
        var result = await SendAsync(session.Id, "fs_read {\"path\":" + System.Text.Json.JsonSerializer.Serialize(file) + "}", statuses: statuses);

        var call = Assert.Single(result.ToolCallRecords, r => r.ToolName == "fs_read");
        Assert.False(call.IsError, call.Output);
        Assert.Contains("QX-4471", call.Output);
        Assert.Contains("QX-4471", result.FinalContent);
        // At least two iterations are needed: one in which the model asks for the tool, and one in
        // which it answers with the tool's result.
        Assert.True(result.Iterations >= 2);
        // The tool result is also saved in the chat history, under the role "tool".
        Assert.Contains(_chat.GetMessages(session.Id), m => m.Role == "tool" && m.Content.Contains("QX-4471"));
    }

    [Fact]
    public async Task WriteTool_AtReadOnlyLevel_IsRefused()
    {
        var target = Path.Combine(_dir, "out.md");
        var session = _chat.CreateSession();
        // The session is set to read-only before the turn, so any write needs elevation through
        // the prompter.
        _chat.SetSessionPermissionLevel(session.Id, PermissionLevel.ReadOnly);
        var asked = new List<PermissionRequest>();
        // The user answers the elevation prompt with "deny", as ChatPermissionHandler reports it.
        _chat.PermissionPrompter = req => { asked.Add(req); return Task.FromResult(PermissionElevationChoice.Deny); };

        // fs_write is not offered at this level; the model reaches it through the tool_call dispatcher.
        var args = System.Text.Json.JsonSerializer.Serialize(new { name = "fs_write", arguments = new { filepath = target, content = "不应写入" } });
        var result = await SendAsync(session.Id, "tool_call " + args);

        // The record carries the dispatcher's name rather than fs_write, and it is an error. The
        // prompter is asked exactly once, about fs_write, and after the deny no file is written
        // and the session's level is unchanged.
        var call = Assert.Single(result.ToolCallRecords, r => r.ToolName == "tool_call");
        Assert.True(call.IsError);
        Assert.Equal("fs_write", Assert.Single(asked).ToolName);
        Assert.False(File.Exists(target));
        Assert.Equal(PermissionLevel.ReadOnly, _chat.GetSessionPermissionLevel(session.Id));
    }

    [Fact]
    public async Task Compaction_ShortensALongHistory_AndKeepsTheLastTurns()
    {
        var session = _chat.CreateSession();
        // Twelve turns, each with a sentence repeated 30 times, build a history long enough for
        // compaction to shorten.
        for (int i = 1; i <= 12; i++)
            await SendAsync(session.Id, $"第{i}轮：请补充第{i}章关于复合材料界面热阻的实验设计细节。" + string.Concat(Enumerable.Repeat($"第{i}章需要讨论填料取向、偶联剂用量与界面声子散射。", 30)));

        // Compaction is requested directly on the stored session.
        var result = await _chat.CompactSessionNowAsync(session.Id);

        Assert.True(result.Applied, result.Status);
        var history = _chat.GetMessages(session.Id);
        Assert.True(result.TokensAfter < result.TokensBefore, $"{result.TokensBefore} -> {result.TokensAfter}");
        // After compaction there are fewer non-system messages than half the stored history. The
        // twelfth turn's message is kept, the first is gone, and a summary is saved for the
        // session.
        Assert.True(result.Messages.Count(m => m.Role != "system") < history.Count / 2);
        Assert.Contains(result.Messages, m => (m.Content ?? "").StartsWith("第12轮"));
        Assert.DoesNotContain(result.Messages, m => (m.Content ?? "").StartsWith("第1轮"));
        Assert.False(string.IsNullOrWhiteSpace(_chat.GetCompactSummary(session.Id)));
    }

    [Fact]
    public async Task ProviderSwitch_ReachesTheChatServiceThePageTookAtStart()
    {
        // The chat page takes its ChatSessionService once, at start, while another service is chosen (one that is gone).
        var chosen = AiProviderFactory.Default;
        // The provider points at a freshly picked free port where nothing is started. It is made
        // the default before the service below is resolved.
        AiProviderFactory.Register(new OpenAiProvider(new ProviderConfig
        {
            Id = "gone", DisplayName = "已停用的服务", BaseUrl = $"http://127.0.0.1:{AiServerProcess.FreePort()}/v1", SelectedModel = "none",
        }), asDefault: true);
        AppServiceProvider.RegisterAiProvider(AiProviderFactory.Default);
        // This instance is taken while the unreachable provider is the default.
        var pages = AppServiceProvider.GetService<ChatSessionService>();
        // Then the API settings page switches back, as App.ReapplyProvidersAsync applies it.
        AiProviderFactory.Register(chosen, asDefault: true);
        AppServiceProvider.RegisterAiProvider(chosen);

        // A reply containing the topic shows that the earlier-resolved service now reaches the
        // restored provider.
        var result = await pages.SendMessageWithAgentAsync(pages.CreateSession().Id, "请概述石墨烯导热性能的研究进展", "", _ => { });

        Assert.Contains("石墨烯", result.FinalContent);
    }

    [Fact]
    public async Task ChatPagesProfile_PutsTheKnowledgeBaseOverviewIntoTheSystemPrompt_UnlessKbIsOff()
    {
        // The item is added without embedding, so no embedding call is made. The finally block
        // deletes it so other tests don't see it.
        var item = KnowledgeBaseService.Instance.AddItem(new KnowledgeItem { Title = "石墨烯散热膜综述", Type = KnowledgeType.Concept, Content = "石墨烯散热膜的导热机理。" }, autoEmbed: false);
        try
        {
            // As ChatPage takes it and ChatStreamingService builds each turn's system prompt with the 知识库 toggle.
            var profile = AppServiceProvider.GetService<AgentProfileService>();

            // The third argument is the knowledge base toggle: with true the prompt contains the
            // 知识库概览 section, and with false it does not.
            Assert.Contains("知识库概览", await profile.BuildSystemPromptAsync("石墨烯散热膜", true, true));
            Assert.DoesNotContain("知识库概览", await profile.BuildSystemPromptAsync("石墨烯散热膜", true, false));
        }
        finally
        {
            KnowledgeBaseService.Instance.DeleteItem(item.Id);
        }
    }

    [Fact]
    public async Task UnknownSlashCommand_IsLeftToTheAgent()
    {
        var session = _chat.CreateSession();

        // An unrecognised slash command goes to the agent as an ordinary message and is stored
        // verbatim.
        var result = await SendAsync(session.Id, "/综述大纲 石墨烯散热膜");

        Assert.Contains("石墨烯散热膜", result.FinalContent);
        Assert.Equal("/综述大纲 石墨烯散热膜", _chat.GetMessages(session.Id).First(m => m.Role == "user").Content);
        // /help answers with the command list, which includes /compact.
        var help = await SendAsync(session.Id, "/help");
        Assert.Contains("/compact", help.FinalContent);
    }

    [Fact]
    public async Task CronSchedule_FiresWhenDue_AndNotBefore()
    {
        var session = _chat.CreateSession();
        var ran = new List<string>();
        // As App's start wires the scheduler to the agent.
        AgentScheduler.Initialize(async (sessionId, prompt, ct) =>
        {
            ran.Add(prompt);
            await _chat.SendMessageWithAgentAsync(sessionId, prompt, "", _ => { }, ct: ct);
        });
        // Zero interval and the cron expression 0 3 * * *, which is daily at 03:00, so the next
        // run lies in the future.
        var task = AgentScheduler.Add("agent-test-cron", "整理今日文献摘要", session.Id, TimeSpan.Zero, "0 3 * * *");
        try
        {
            Assert.True(task.Enabled);
            Assert.True(task.NextRunAt > DateTime.Now);
            BackgroundScheduler.TriggerNow("agent.schedule");
            // With the task not yet due, triggering the job must run nothing; the 300 ms wait
            // gives a mistaken run time to show up.
            await Task.Delay(300);
            Assert.Empty(ran);

            // Moving NextRunAt one second into the past makes the task due. The loop below then
            // polls RunCount for up to 30 seconds.
            task.NextRunAt = DateTime.Now.AddSeconds(-1);
            BackgroundScheduler.TriggerNow("agent.schedule");
            var until = DateTime.Now.AddSeconds(30);
            while (task.RunCount == 0 && DateTime.Now < until) await Task.Delay(100);

            Assert.Equal(new[] { "整理今日文献摘要" }, ran);
            Assert.Equal(1, task.RunCount);
            // After the run, NextRunAt is worked out again from the cron expression: 03:00 of a
            // coming day.
            Assert.Equal(3, task.NextRunAt.Hour);
            Assert.True(task.NextRunAt > DateTime.Now);
            Assert.Contains(_chat.GetMessages(session.Id), m => m.Role == "assistant" && m.Content.Contains("文献"));
        }
        finally
        {
            // Removed in finally, so a failed assertion does not leave the cron task registered.
            AgentScheduler.Remove("agent-test-cron");
        }
    }

    [Fact]
    public async Task AiCompaction_WhenTheSummaryCallFails_KeepsTheUserRequestsInTheCheckpoint()
    {
        // The first message has null Content, forced through the null check with null!, so
        // compaction has to get past a message with no text.
        var messages = new List<AiMessage> { new() { Role = "user", Content = null! } };
        for (int i = 1; i <= 8; i++)
        {
            messages.Add(new AiMessage { Role = "user", Content = $"第{i}轮：补充第{i}章的实验设计" });
            messages.Add(new AiMessage { Role = "assistant", Content = $"第{i}章已补充。" });
        }
        // Only the last two messages are kept as they are, and every AI call fails with a 429
        // error, so the summary cannot come from the model.
        var request = new Services.Agent.Compaction.CompactionRequest
        {
            Messages = messages,
            PreserveRecent = 2,
            AiCall = (_, _) => Task.FromResult(new AiResponse { Success = false, ErrorMessage = "429" }),
        };

        var result = await new Services.Agent.Compaction.AiCompactor().CompactAsync(request, default);

        // Compaction still applies, and the checkpoint summary keeps the first user request word
        // for word.
        Assert.True(result.Applied);
        Assert.Contains("第1轮：补充第1章的实验设计", result.Summary);
    }
}
