/*
 * Connects the chat web page to ChatSessionService by loading, searching, creating and switching
 * chat sessions and projects, and reports each result to the page as a JavaScript call string
 * passed to the injected invokeJS delegate. The host owns the current session id, the per-session
 * cancellation sources and the stream states; the bridge reads and changes them through
 * getter/setter delegates and the shared dictionaries it is given. Most payloads are serialized
 * twice, first to JSON and then into a JavaScript string literal, so the page receives a JSON
 * string and must parse it. Almost every page call is fire-and-forget, so a failing script call is
 * not seen here. Creating a session first stops any run on the previous one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Tools;

namespace AcademicPaperAssistant.Pages.Chat;

/// <summary>
/// Handles all session CRUD and query operations for the chat page.
/// </summary>
public class ChatSessionBridge
{
    private readonly ChatSessionService _chatService;
    private readonly Func<string, Task> _invokeJS;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// The host owns the current session id; this delegate and the setter below are the only way
    /// the bridge reads or changes it.
    /// </summary>
    private readonly Func<string?> _getCurrentSessionId;
    private readonly Action<string?> _setCurrentSessionId;
    /// <summary>
    /// Cancellation sources for running replies, keyed by session id. Session creation cancels,
    /// disposes and removes the current session's entry.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _sessionTokens;
    /// <summary>
    /// Live stream state per session. LoadMessages reads it to restore a reply that is still
    /// streaming, and session creation clears IsRunning on the session being left.
    /// </summary>
    private readonly Dictionary<string, SessionStreamState> _sessionStates;
    private readonly Dictionary<string, int> _lastIncrementalSave;
    private readonly Func<Task> _showLearningStatusAsync;
    private readonly Func<Task> _syncPermissionLevelToUI;
    private readonly Func<string, Task> _sendMessageAsync;
    /// <summary>
    /// Optional callback that receives the conversation traces rebuilt when a session is loaded. It
    /// is called only when at least one trace exists.
    /// </summary>
    private readonly Action<string, List<ConversationTrace>>? _onSessionTracesLoaded;

    public ChatSessionBridge(
        ChatSessionService chatService,
        Func<string, Task> invokeJS,
        System.Windows.Threading.Dispatcher dispatcher,
        Func<string?> getCurrentSessionId,
        Action<string?> setCurrentSessionId,
        Dictionary<string, CancellationTokenSource> sessionTokens,
        Dictionary<string, SessionStreamState> sessionStates,
        Dictionary<string, int> lastIncrementalSave,
        Func<Task> showLearningStatusAsync,
        Func<Task> syncPermissionLevelToUI,
        Func<string, Task> sendMessageAsync,
        Action<string, List<ConversationTrace>>? onSessionTracesLoaded = null)
    {
        // The dictionaries are stored by reference, so removals made here are visible to the host.
        _chatService = chatService;
        _invokeJS = invokeJS;
        _dispatcher = dispatcher;
        _getCurrentSessionId = getCurrentSessionId;
        _setCurrentSessionId = setCurrentSessionId;
        _sessionTokens = sessionTokens;
        _sessionStates = sessionStates;
        _lastIncrementalSave = lastIncrementalSave;
        _showLearningStatusAsync = showLearningStatusAsync;
        _syncPermissionLevelToUI = syncPermissionLevelToUI;
        _sendMessageAsync = sendMessageAsync;
        _onSessionTracesLoaded = onSessionTracesLoaded;
    }

    public void SendProjectList()
    {
        try
        {
            // The project list is serialized to JSON and then serialized again as a string
            // literal. Any failure is swallowed, so the page then gets no onProjectList call at
            // all.
            var projects = AcademicPaperAssistant.Services.Agent.Tools.ProjectTools.LoadProjectsForUi();
            var listJson = JsonSerializer.Serialize(projects);
            _ = _invokeJS($"onProjectList({JsonSerializer.Serialize(listJson)})");
        }
        catch { }
    }

    public void SwitchProject(string? name)
    {
        try
        {
            // Null, whitespace or the literal "none" clears the project: the current session gets
            // an empty project name and the page is sent an empty string.
            if (string.IsNullOrWhiteSpace(name) || name == "none")
            {
                var currentSessionId = _getCurrentSessionId();
                if (currentSessionId != null)
                {
                    _chatService.SetSessionProject(currentSessionId, "");
                }
                _ = _invokeJS($"onActiveProject({JsonSerializer.Serialize("")})");
                return;
            }

            // With no current session, only the page indicator changes and nothing is stored.
            // ProjectTools.UiActiveProject is not updated by this method.
            var sid = _getCurrentSessionId();
            if (sid != null)
            {
                _chatService.SetSessionProject(sid, name);
            }

            var nameJson = JsonSerializer.Serialize(name);
            _ = _invokeJS($"onActiveProject({nameJson})");
        }
        catch { }
    }

    public void LoadSessions()
    {
        // A null result from the service becomes an empty list, so the page receives "[]" instead
        // of "null".
        var sessions = _chatService.GetSessions() ?? new List<ChatSession>();
        var sessionsJson = JsonSerializer.Serialize(sessions);
        _ = _invokeJS($"onSessionsLoaded({JsonSerializer.Serialize(sessionsJson)})");
    }

    public void SearchSessions(string query)
    {
        // Search results are capped at 20 and reuse the onSessionsLoaded callback, so the page
        // shows them in place of the full list.
        var results = _chatService.SearchSessions(query, 20) ?? new List<ChatSession>();
        var resultsJson = JsonSerializer.Serialize(results);
        _ = _invokeJS($"onSessionsLoaded({JsonSerializer.Serialize(resultsJson)})");
    }

    public void LoadMessages(string sessionId)
    {
        // The id is set both on the host and on the static ChatAgentToolService field, so agent
        // tools run after this act on the loaded session.
        _setCurrentSessionId(sessionId);
        AcademicPaperAssistant.Services.Agent.ChatAgentToolService.CurrentSessionId = sessionId;

        var projectName = _chatService.GetSessionProject(sessionId);
        if (string.IsNullOrWhiteSpace(projectName)) projectName = "";

        var loadMessages = _chatService.GetMessages(sessionId, false, null) ?? new List<ChatMessage>();
        var loadSessions = _chatService.GetSessions() ?? new List<ChatSession>();

        var activeProject = string.IsNullOrWhiteSpace(projectName) ? "" : projectName;
        var loadEnrichedMessages = ConversationTraceBuilder.BuildEnrichedMessages(loadMessages);

        var js = new StringBuilder();
        var sessionIdJson = JsonSerializer.Serialize(sessionId);

        var sessionsJson = JsonSerializer.Serialize(loadSessions);
        js.Append($"onSessionsLoaded({JsonSerializer.Serialize(sessionsJson)});");

        // Up to 2000 stored tool UI events are read. Replay mode is switched on only when at least
        // one event exists, and the events are passed as a double-serialized string.
        var toolReplayEvents = ToolUiEventStore.Read(sessionId, 2000);
        js.Append("setToolReplayMode(" + sessionIdJson + "," + (toolReplayEvents.Count > 0 ? "true" : "false") + ");");
        if (toolReplayEvents.Count > 0)
        {
            var replayEventsJson = JsonSerializer.Serialize(toolReplayEvents);
            js.Append("setToolReplayEvents(" + sessionIdJson + "," + JsonSerializer.Serialize(replayEventsJson) + ");");
        }

        var messagesJson = JsonSerializer.Serialize(loadEnrichedMessages);
        js.Append($"onMessagesLoaded({JsonSerializer.Serialize(messagesJson)},{sessionIdJson});");
        js.Append($"onCitationMap({JsonSerializer.Serialize(_chatService.GetCitationMarkers(sessionId))},{sessionIdJson});");

        try
        {
            var todos = TodoStore.Get(sessionId);
            if (todos.Count > 0)
            {
                var todoJson = JsonSerializer.Serialize(todos);
                js.Append($"onTodoUpdated({todoJson},{sessionIdJson});");
            }
            else
            {
                js.Append($"onTodoUpdated([],{sessionIdJson});");
            }
        }
        catch { }

        if (_onSessionTracesLoaded != null)
        {
            var traces = ConversationTraceBuilder.BuildTrace(loadMessages);
            if (traces.Count > 0)
            {
                _onSessionTracesLoaded(sessionId, traces);
            }
        }

        // The permission indicator payload carries the numeric level together with its display
        // name and icon.
        var permLevel = _chatService.GetSessionPermissionLevel(sessionId);
        var permJson = JsonSerializer.Serialize(new
        {
            level = (int)permLevel,
            name = PermissionDisplayMeta.GetName(permLevel),
            icon = PermissionDisplayMeta.GetIcon(permLevel)
        });
        js.Append($"updatePermissionIndicator({JsonSerializer.Serialize(permJson)});");

        // An empty project is sent as JavaScript null, not as an empty string.
        if (!string.IsNullOrEmpty(activeProject))
        {
            js.Append($"onActiveProject({JsonSerializer.Serialize(activeProject)});");
        }
        else
        {
            js.Append("onActiveProject(null);");
        }

        // If a reply for this session is still streaming in the background, its partial output is
        // replayed. When no segments were recorded, the whole accumulated text is wrapped as a
        // single segment with Seq 1.
        if (_sessionStates.TryGetValue(sessionId, out var state) && state.IsRunning)
        {
            if (!string.IsNullOrEmpty(state.AccumulatedText))
            {
                var segs = state.Segments.Count > 0 ? state.Segments : new List<StreamSegment> { new StreamSegment { Seq = 1, Text = state.AccumulatedText } };
                js.Append($"restoreStreamingState({JsonSerializer.Serialize(segs)});");
            }
            if (!string.IsNullOrEmpty(state.ToolStatus))
            {
                js.Append($"onToolStatus({JsonSerializer.Serialize(state.ToolStatus)});");
            }
            // The toast shows the length of the partial text, for example "（350 字）" after 350
            // characters.
            var runningJson = JsonSerializer.Serialize($"会话进行中...（{state.AccumulatedText.Length} 字）");
            js.Append($"showToast({runningJson});");
        }

        if (js.Length > 0)
        {
            _ = _invokeJS(js.ToString());
        }

        // The last agent telemetry status is sent separately, through the onToolStatus channel
        // with an "agent:status:" prefix.
        var lastStatusJson = AgentTelemetryService.GetStatusJson(sessionId);
        if (!string.IsNullOrEmpty(lastStatusJson))
        {
            _ = _invokeJS($"onToolStatus({JsonSerializer.Serialize("agent:status:" + lastStatusJson)})");
        }

        _ = _showLearningStatusAsync();
    }

    /// <summary>
    /// Cancels and removes the current session's token and marks its stream state as not running,
    /// so a later LoadMessages does not restore it. It then creates the session, sets
    /// WorkspaceWrite permission and copies the UI's active project. If creation returns null,
    /// nothing is sent to the page.
    /// </summary>
    public void CreateSession(string? title)
    {
        var currentSessionId = _getCurrentSessionId();
        if (currentSessionId != null)
        {
            if (_sessionTokens.TryGetValue(currentSessionId, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
                _sessionTokens.Remove(currentSessionId);
            }
            if (_sessionStates.TryGetValue(currentSessionId, out var state))
            {
                state.IsRunning = false;
            }
        }

        var session = _chatService.CreateSession(title, "");
        if (session != null)
        {
            _setCurrentSessionId(session.Id);
            _chatService.SetSessionPermissionLevel(session.Id, PermissionLevel.WorkspaceWrite);

            InheritActiveProject(session.Id);

            var sessionJson = JsonSerializer.Serialize(session);
            _ = _invokeJS($"onSessionCreated({sessionJson})");
            _ = _syncPermissionLevelToUI();
            _ = _showLearningStatusAsync();
        }
    }

    private void InheritActiveProject(string sessionId)
    {
        // An empty or whitespace active project leaves the new session without a project.
        var activeProject = ProjectTools.UiActiveProject;
        if (!string.IsNullOrWhiteSpace(activeProject))
        {
            _chatService.SetSessionProject(sessionId, activeProject);
        }
    }

    /// <summary>
    /// Creates a session titled "新对话" when no title is given and sends onStreamError if creation
    /// fails. Unlike CreateSession, it does not cancel a run on the current session. A given
    /// project becomes both the session's project and the UI's active project.
    /// </summary>
    public void CreateSessionInProject(string? title, string? project)
    {
        var session = _chatService.CreateSession(string.IsNullOrWhiteSpace(title) ? "新对话" : title, "");
        if (session == null)
        {
            _ = _invokeJS("onStreamError(\"创建会话失败\")");
            return;
        }

        if (!string.IsNullOrWhiteSpace(project))
        {
            _chatService.SetSessionProject(session.Id, project);
        }

        _setCurrentSessionId(session.Id);
        _chatService.SetSessionPermissionLevel(session.Id, PermissionLevel.WorkspaceWrite);

        _ = _invokeJS($"onSessionCreated({JsonSerializer.Serialize(session)})");
        if (!string.IsNullOrWhiteSpace(project))
        {
            AcademicPaperAssistant.Services.Agent.Tools.ProjectTools.UiActiveProject = project;
            _ = _invokeJS($"onActiveProject({JsonSerializer.Serialize(project)})");
        }
        _ = _syncPermissionLevelToUI();
        _ = _showLearningStatusAsync();
    }

    /// <summary>
    /// Checks AI chat access and that an AI provider is configured, cancels the current run, and
    /// creates a new session. It then tells the page the session is ready and only after that sends
    /// the message.
    /// </summary>
    public async Task CreateAndSendAsync(string message, string? pendingId = null, string? project = null)
    {
        if (!AccessControlHelper.Check(FeatureKey.AiChat))
        {
            _ = _invokeJS("onStreamError(\"请先登录后再使用AI助手\")");
            return;
        }

        if (!Services.AI.AiProviderFactory.IsConfigured)
        {
            var errorMsg = "AI 服务未配置。\n请先在「API 设置」页面配置 DeepSeek 或 OpenAI API Key。";
            _ = _invokeJS($"onStreamError({JsonSerializer.Serialize(errorMsg)})");
            return;
        }

        var currentSessionId = _getCurrentSessionId();
        if (currentSessionId != null)
        {
            if (_sessionTokens.TryGetValue(currentSessionId, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
                _sessionTokens.Remove(currentSessionId);
            }
            if (_sessionStates.TryGetValue(currentSessionId, out var state))
            {
                state.IsRunning = false;
            }
        }

        var session = _chatService.CreateSession("新对话", "");
        if (session == null)
        {
            _ = _invokeJS("onStreamError(\"创建会话失败\")");
            return;
        }

        _setCurrentSessionId(session.Id);
        _chatService.SetSessionPermissionLevel(session.Id, PermissionLevel.WorkspaceWrite);

        // An explicit project takes precedence over the UI's active project. Whichever is used is
        // also written back as the UI's active project.
        var inheritedProject = !string.IsNullOrWhiteSpace(project)
            ? project!
            : AcademicPaperAssistant.Services.Agent.Tools.ProjectTools.UiActiveProject;
        if (!string.IsNullOrWhiteSpace(inheritedProject))
        {
            _chatService.SetSessionProject(session.Id, inheritedProject);
            AcademicPaperAssistant.Services.Agent.Tools.ProjectTools.UiActiveProject = inheritedProject;
        }

        // PendingId is passed back so the page can match this ready event to the message it queued
        // before the session existed.
        var readyJson = JsonSerializer.Serialize(new
        {
            Id = session.Id,
            Title = session.Title,
            PendingId = pendingId
        });
        try
        {
            // The ready notice is awaited on the dispatcher so the page knows the new session
            // before sending starts. If that throws, the notice is sent again without waiting.
            await _dispatcher.InvokeAsync(async () =>
            {
                await _invokeJS($"onSessionReady({readyJson})");
            });
        }
        catch (Exception)
        {
            _ = _invokeJS($"onSessionReady({readyJson})");
        }

        if (!string.IsNullOrWhiteSpace(inheritedProject))
        {
            _ = _invokeJS($"onActiveProject({JsonSerializer.Serialize(inheritedProject)})");
        }
        _ = _syncPermissionLevelToUI();
        _ = _showLearningStatusAsync();

        await _sendMessageAsync(message);
    }

    /// <summary>
    /// Builds the page-side shape of an assistant message. The reasoning parts are merged with the
    /// message's own reasoning, which is added to the caller's list. For example, parts ["a", ""]
    /// with reasoning "b" give "a\n\nb". The trace is null when there is neither reasoning nor any
    /// tool.
    /// </summary>
    public static object BuildEnrichedMessage(ChatMessage assistant, List<object> tools, List<string>? reasoningParts = null)
    {
        object? meta = null;

        var effectiveReasoning = assistant.ReasoningContent ?? "";
        if (reasoningParts != null && reasoningParts.Count > 0)
        {
            if (!string.IsNullOrWhiteSpace(effectiveReasoning))
                reasoningParts.Add(effectiveReasoning);
            effectiveReasoning = string.Join("\n\n", reasoningParts.Where(r => !string.IsNullOrWhiteSpace(r)));
        }

        var hasReasoning = !string.IsNullOrWhiteSpace(effectiveReasoning);
        if (hasReasoning || tools.Count > 0)
        {
            meta = new { reasoning = hasReasoning ? effectiveReasoning : null, tools = tools.Count > 0 ? tools : null };
        }

        return new
        {
            role = "assistant",
            content = assistant.Content ?? "",
            id = assistant.Id,
            toolCallsJson = assistant.ToolCallsJson,
            trace = meta
        };
    }

    /// <summary>
    /// Removes the first (Count − maxCount) keys in the dictionary's enumeration order, which
    /// Dictionary does not define as insertion order. For example, 105 entries with a limit of 100
    /// removes 5. The keys are copied with ToList because removing entries during enumeration would
    /// throw.
    /// </summary>
    public static void TrimDictionary<TKey, TValue>(Dictionary<TKey, TValue> dict, int maxCount = 100)
    {
        if (dict.Count > maxCount)
        {
            var toRemove = dict.Count - maxCount;
            foreach (var key in dict.Keys.Take(toRemove).ToList())
            {
                dict.Remove(key);
            }
        }
    }
}
