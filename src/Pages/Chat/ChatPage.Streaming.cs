/*
 * Runs one chat turn per session and streams it to the web page, with every page update sent as
 * script text through _invokeJS. SendMessageAsync either queues the message into InputInbox, when
 * that session already has a turn in flight, or starts a new turn. A new turn builds the system
 * prompt, calls the agent with callbacks for content chunks, reasoning chunks and status strings,
 * and then pushes the final text, stats, cards and suggestions. Per-session data lives in three
 * dictionaries keyed by session id: the cancellation source, the SessionStreamState, and the text
 * length at the last draft save. The finally block clears the running flag and disposes only its
 * own token. On a "done" outcome it also dequeues the next Followup, which re-enters
 * SendMessageAsync through the dispatcher.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Features.Ocr;

namespace AcademicPaperAssistant.Pages.Chat;

/// <summary>
/// The class never touches page controls directly. Session lookup, toggles, reloads and
/// notifications all come in as delegates, and they are read at the moment of use rather than
/// cached.
/// </summary>
public class ChatStreamingService
{
    /// <summary>
    /// When this is null, SendMessageAsync and CompressConversationAsync return at once and nothing
    /// is streamed.
    /// </summary>
    private readonly ChatSessionService? _chatService;
    /// <summary>
    /// When null, no system prompt is built, ProcessSoulDirectives returns null, and the five-turn
    /// research suggestion block is skipped.
    /// </summary>
    private readonly AgentProfileService? _agentProfile;
    /// <summary>
    /// Every value placed inside these script strings is JSON-serialized first, so text and session
    /// ids reach the page as quoted JavaScript literals.
    /// </summary>
    private readonly Func<string, Task> _invokeJS;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// This is called again after each await, so a comparison with it reflects whichever session is
    /// visible at that moment, not the one visible when the turn began.
    /// </summary>
    private readonly Func<string?> _getCurrentSessionId;
    private readonly Func<bool> _getSoulEnabled;
    private readonly Func<bool> _getKbEnabled;
    private readonly Func<Task> _loadSessions;
    private readonly Action<string> _loadMessages;
    private readonly Func<Task> _showLearningStatusAsync;
    private readonly Func<Task> _pushUserInfoAsync;
    /// <summary>
    /// Receives the session id and the turn outcome, which is one of "done", "cancelled" or
    /// "failed".
    /// </summary>
    private readonly Action<string, string> _notifyTurnFinished;
    /// <summary>
    /// Receives the session id, the user message and the agent's trace once the agent call returns,
    /// including when the result is aborted.
    /// </summary>
    private readonly Action<string, string, List<TurnTrace>> _onTraceUpdate;
    /// <summary>
    /// Counts finished turns whose session was visible. At 5 it resets to 0 and may emit
    /// research-topic suggestions.
    /// </summary>
    private int _profileSuggestionCounter;

    /// <summary>
    /// Holds at most one source per session. A new turn cancels and replaces the previous one, and
    /// the finally block removes an entry only if it is still the turn's own.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _sessionTokens = [];
    /// <summary>
    /// Entries stay after a turn ends, with IsRunning set to false. For this reason
    /// HasRunningSessions, ResumeInbox and the send path test the flag, not the presence of an
    /// entry.
    /// </summary>
    private readonly Dictionary<string, SessionStreamState> _sessionStates = [];
    /// <summary>
    /// Stores the AccumulatedText length at the last incremental draft save. The entry is removed
    /// at the start of each turn, so the 2000-character steps count from zero again.
    /// </summary>
    private readonly Dictionary<string, int> _lastIncrementalSave = [];

    /// <summary>
    /// These are read-only views of the live maps. Callers cannot add or remove entries, but they
    /// do see the same CancellationTokenSource and state objects the turns use.
    /// </summary>
    public IReadOnlyDictionary<string, CancellationTokenSource> SessionTokens => _sessionTokens;
    public IReadOnlyDictionary<string, SessionStreamState> SessionStates => _sessionStates;
    public IReadOnlyDictionary<string, int> LastIncrementalSave => _lastIncrementalSave;

    /// <summary>
    /// Sends the session's citation markers to the page after a finished turn. Any exception is
    /// swallowed, so a failure here cannot disturb the rest of the done path.
    /// </summary>
    private void PushCitationMap(string sessionId)
    {
        try
        {
            var map = _chatService!.GetCitationMarkers(sessionId);
            var json = System.Text.Json.JsonSerializer.Serialize(map);
            _invokeJS($"onCitationMap({json},{System.Text.Json.JsonSerializer.Serialize(sessionId)});");
        }
        catch (Exception) { }
    }

    public ChatStreamingService(
        ChatSessionService? chatService,
        AgentProfileService? agentProfile,
        Func<string, Task> invokeJS,
        Dispatcher dispatcher,
        Func<string?> getCurrentSessionId,
        Func<bool> getSoulEnabled,
        Func<bool> getKbEnabled,
        Func<Task> loadSessions,
        Action<string> loadMessages,
        Func<Task> showLearningStatusAsync,
        Func<Task> pushUserInfoAsync,
        Action<string, string> notifyTurnFinished,
        Action<string, string, List<TurnTrace>> onTraceUpdate)
    {
        _chatService = chatService;
        _agentProfile = agentProfile;
        _invokeJS = invokeJS;
        _dispatcher = dispatcher;
        _getCurrentSessionId = getCurrentSessionId;
        _getSoulEnabled = getSoulEnabled;
        _getKbEnabled = getKbEnabled;
        _loadSessions = loadSessions;
        _loadMessages = loadMessages;
        _showLearningStatusAsync = showLearningStatusAsync;
        _pushUserInfoAsync = pushUserInfoAsync;
        _notifyTurnFinished = notifyTurnFinished;
        _onTraceUpdate = onTraceUpdate;
    }

    public bool HasRunningSessions()
    {
        return _sessionStates.Values.Any(s => s.IsRunning);
    }

    public void FlushPendingChunks(string sessionId)
    {
        // An unknown session has nothing buffered, so the call does nothing.
        if (!_sessionStates.TryGetValue(sessionId, out var state)) return;

        // With no turn running, buffered chunks are dropped instead of replayed, so a finished
        // stream is never appended to again.
        if (!state.IsRunning)
        {
            state.PendingChunks.Clear();
            state.PendingReasoningChunks.Clear();
            return;
        }

        // The chunks are inserted into the script as they are, without serializing. Each one must
        // therefore already be a valid JavaScript argument; only the session id is escaped here.
        var escaped = JsonSerializer.Serialize(sessionId);
        foreach (var chunk in state.PendingChunks)
        {
            if (chunk.StartsWith("__DONE__:"))
            {
                // This slices off the 9-character "__DONE__:" prefix. For example,
                // "__DONE__:{\"a\":1}" becomes onStreamDone({"a":1},"sid").
                var json = chunk["__DONE__:".Length..];
                _invokeJS($"onStreamDone({json},{escaped})");
            }
            else
            {
                _invokeJS($"onStreamChunk({chunk},{escaped})");
            }
        }
        state.PendingChunks.Clear();

        // Reasoning chunks are replayed after all content chunks, so the page receives them in two
        // groups rather than in their original interleaved order.
        foreach (var rc in state.PendingReasoningChunks)
        {
            _invokeJS($"onReasoningChunk({rc},{escaped})");
        }
        state.PendingReasoningChunks.Clear();
    }

    /// <summary>
    /// Each Cancel is wrapped on its own, so one failing source does not stop the others.
    /// Afterwards both maps are emptied, and a turn still awaiting will find no state in its
    /// finally block.
    /// </summary>
    public void CancelAllSessions()
    {
        foreach (var kvp in _sessionTokens)
        {
            try { kvp.Value.Cancel(); } catch { }
        }
        _sessionStates.Clear();
        _sessionTokens.Clear();
    }

    /// <summary>
    /// Waits 300 ms and then queues _loadSessions on the dispatcher without awaiting it. The send
    /// path discards the returned task.
    /// </summary>
    public async Task DebounceLoadSessionsAsync()
    {
        await Task.Delay(300);
        _dispatcher.InvokeAsync(() => _loadSessions());
    }

    /// <summary>
    /// This overload passes no inbox kind, the current session and persistence on. A message typed
    /// while a turn runs therefore becomes a Steer.
    /// </summary>
    public Task SendMessageAsync(string message) => SendMessageAsync(message, null, null, true);

    public async Task SendMessageAsync(string message, InboxKind? kind, string? targetSessionId = null, bool persistUserMessage = true)
    {
        if (_chatService == null) return;

        // 操作 S：targetSessionId 给出时，排队投递到该会话（如 follow_up 针对「下一个非当前会话」）；
        // 不给则沿用「当前会话优先 → 当前非最新会话落地」语义。
        var sessionId = targetSessionId ?? _getCurrentSessionId();
        // A missing session id and a failed AiChat access check both end the call silently, before
        // any queueing or streaming.
        if (sessionId == null) return;
        if (!AccessControlHelper.Check(FeatureKey.AiChat)) return;

        // 操作 P：本轮在飞时，发送即入队。Steer 插话尽快生效，Followup 在本轮结束后自动送入；
        // 整个过程不弹输入框、不等待。
        var sessionRunning = _sessionStates.TryGetValue(sessionId, out var rs) && rs.IsRunning;
        // 未在运行时的 /compress 指令：下次发送时压缩，避免直接走对话。
        if (!sessionRunning && System.Text.RegularExpressions.Regex.IsMatch(message, @"^(压缩(对话|上下文|会话)|[Cc]ompress)\s*$"))
        {
            // The compaction is only requested and the message is not sent. "压缩对话" or "Compress"
            // followed by spaces matches the pattern; "compress this" does not, because only
            // whitespace may follow the keyword.
            _chatService.RequestCompaction(sessionId);
            _invokeJS("showToast('已排队：下次发送消息时自动压缩上下文')");
            return;
        }

        if (sessionRunning)
        {
            try
            {
                // A null kind means Steer, which the toast at the end of this block reports as
                // taking effect at the next step.
                var trueKind = kind ?? InboxKind.Steer;
                var item = InputInbox.Instance.Enqueue(sessionId, message, trueKind);
                // 审计：用户主动注入的消息记入可审计轨迹。
                var curTurn = TurnJournal.Instance.RunningTurn(sessionId);
                // The journaled text is capped at 400 characters plus an ellipsis. A
                // 1000-character message is recorded as its first 400 characters.
                TurnJournal.Instance.Append(sessionId, curTurn, 0, "inbox/enqueued",
                    new { id = item.Id, kind = InputInbox.KindName(trueKind), text = message.Length <= 400 ? message : message[..400] + "…" });
                PushInboxState(sessionId);
                var toast = trueKind switch
                {
                    InboxKind.Followup => "已排队：本轮结束后自动执行",
                    InboxKind.Inject => "已补充上下文：下一步生效",
                    _ => "已插话：下一步生效",
                };
                _invokeJS($"showToast({JsonSerializer.Serialize(toast)})");
            }
            catch (Exception)
            {
            }
            // No new turn starts here. The running turn, or its finally block for Followups, picks
            // up the queued item.
            return;
        }

        try
        {
            var sessionTodos = TodoStore.Get(sessionId);
            if (sessionTodos.Count > 0 && sessionTodos.All(t => t.Status == "completed"))
            {
                TodoStore.Clear(sessionId);
                ConversationHandoffService.ClearTaskState(sessionId);
                Services.LoggerService.LogDebug($"检测到已完成的 Todo，local: TodoStore 已静默清除", "[待办]");
                var escapedSession = JsonSerializer.Serialize(sessionId);
                _invokeJS($"onTodoUpdated([],{escapedSession});");
            }
        }
        catch (Exception) { }

        // This runs before the provider check, so memory commands in the message are applied even
        // when no AI provider is configured.
        var soulNote = ProcessSoulDirectives(message);

        if (!AiProviderFactory.IsConfigured)
        {
            var noProviderMsg = "AI 服务未配置。\n请先在「API 设置」页面配置 DeepSeek 或 OpenAI API Key，或在「技能管理」中点击「一键安装全部」完成初始化。";
            // Nothing has been created for this turn yet, so only the error is pushed and no state
            // or token needs cleanup.
            _dispatcher.InvokeAsync(() =>
            {
                var escaped = JsonSerializer.Serialize(noProviderMsg);
                _invokeJS("onStreamError(" + escaped + ")");
            });
            return;
        }

        // Pre-process OCR for image files
        if (message.Contains("📄 文件:"))
        {
            var ocr = AppServiceProvider.TryGetService<IOcrService>();
            if (ocr != null)
            {
                _invokeJS("showToast('正在识别图片文字...')");
                message = await Task.Run(() => ocr.EnrichMessageWithOcrAsync(message));
            }
        }

        // The thinking toast is shown only if the target session is the visible one.
        if (_getCurrentSessionId() == sessionId)
        {
            _invokeJS("showToast('AI 正在思考...')");
        }

        // A leftover token for this session is cancelled and disposed before it is replaced. That
        // older turn's finally block then sees a different token and leaves the new one in place.
        if (_sessionTokens.TryGetValue(sessionId, out var oldCts))
        {
            oldCts.Cancel();
            oldCts.Dispose();
            _sessionTokens.Remove(sessionId);
        }

        var cts = new CancellationTokenSource();
        _sessionTokens[sessionId] = cts;
        // Removing the entry lets the draft-save threshold count from zero for this turn's text.
        _lastIncrementalSave.Remove(sessionId);

        _chatService.DeleteDraft(sessionId);

        ChatSessionBridge.TrimDictionary(_sessionTokens);
        ChatSessionBridge.TrimDictionary(_sessionStates);
        ChatSessionBridge.TrimDictionary(_lastIncrementalSave);

        // This fresh state replaces any earlier one, so accumulated text and segments start empty
        // for this turn.
        var state = new SessionStreamState { IsRunning = true, StartedAt = DateTime.Now };
        _sessionStates[sessionId] = state;

        // If the agent throws, this stays empty; it is only read on the success path.
        var fullResponse = "";

        // 本轮终态：done（成功）、cancelled（取消）、failed（异常），结束时通知宿主。
        var turnOutcome = "done";

        try
        {
            var systemPrompt = "";

            // L22: 系统提示词构建是同步重操作（读灵魂 JSON + 写回 + 构建），移到 Task.Run
            if (_agentProfile != null)
            {
                systemPrompt = await Task.Run(() =>
                    _agentProfile.BuildSystemPromptAsync(
                        message, _getSoulEnabled(), _getKbEnabled()));

                // The soul note is placed before the built prompt. The toast version strips the
                // header, bullet dashes and newlines, then cuts to 80 characters plus "...".
                if (!string.IsNullOrEmpty(soulNote))
                {
                    systemPrompt = soulNote + "\n\n" + systemPrompt;
                    var toastMsg = soulNote.Replace("## 系统提示\n", "").Replace("\n", " ").Replace("- ", "");
                    if (toastMsg.Length > 80) toastMsg = toastMsg[..80] + "...";
                    _invokeJS($"showToast({JsonSerializer.Serialize(toastMsg)})");
                }

                // The combined prompt is stored on the session before the agent call, which also
                // receives it as an argument.
                await Task.Run(() => _chatService.UpdateSystemPrompt(sessionId, systemPrompt));
            }

            // chunk 节流：满 200 字或超过 150ms 才推送一次。
            var chunkBuffer = new StringBuilder(); var lastFlush = Stopwatch.StartNew(); var syncLock = new object();
            // These counters only feed the debug log in the reasoning callback.
            int rcCount = 0, rcChars = 0; DateTime? rcFirst = null;
            // Three callbacks handle content chunks, reasoning chunks and status strings. syncLock
            // guards chunkBuffer and lastFlush because the content, segment and final-flush paths
            // all touch them.
            var result = await _chatService.SendMessageWithAgentAsync(
                sessionId,
                message,
                systemPrompt,
                chunk =>
                {
                    // Track stats on session state (not on temporary CancellationTokenSource)
                    if (_sessionStates.TryGetValue(sessionId, out var s))
                    {
                        // AccumulatedText grows with every chunk, even when the chunk stays in the
                        // buffer, so draft saves see all received text.
                        s.AccumulatedText += chunk;
                        s.AppendToSegment(chunk);
                        
                        // 增量保存草稿 (每增长 2000 chars 存一次)
                        var len = s.AccumulatedText.Length;
                        if (len > 0)
                        {
                            var lastSave = _lastIncrementalSave.GetValueOrDefault(sessionId, 0);
                            // Saves happen when the length crosses a multiple of 2000. With the
                            // last save at 1900 and the length now 2100, 1900/2000 is 0 and
                            // 2100/2000 is 1, so a save runs. The next save waits until the length
                            // reaches 4000.
                            if (len / 2000 > lastSave / 2000)
                            {
                                _lastIncrementalSave[sessionId] = len;
                                // Strings are immutable, so txt fixes the text as it is now while
                                // later chunks keep extending AccumulatedText.
                                var sid = sessionId; var txt = s.AccumulatedText;
                                Task.Run(() => _chatService.SaveIncrementalDraft(sid, txt));
                            }
                        }
                    }

                    string? flush = null;
                    bool doFlush;
                    lock (syncLock)
                    {
                        chunkBuffer.Append(chunk);
                        // Example: 50 buffered characters 160 ms after the last flush are sent,
                        // while 199 characters after 100 ms are kept. The check runs only when a
                        // chunk arrives, so a quiet stream holds its tail until the next chunk, a
                        // segment switch or the end.
                        doFlush = chunkBuffer.Length >= 200 || lastFlush.ElapsedMilliseconds > 150;
                        if (doFlush) { flush = chunkBuffer.ToString(); chunkBuffer.Clear(); lastFlush.Restart(); }
                    }
                    // The script call sits outside the lock, so the lock covers only the buffer
                    // work.
                    if (doFlush && flush != null) { var escChunk = JsonSerializer.Serialize(flush); var escSessionId = JsonSerializer.Serialize(sessionId); _invokeJS($"onStreamChunk({escChunk},{escSessionId})"); }
                },
                reasoningChunk =>
                {
                    // Reasoning chunks are not buffered: each one is sent to the page at once.
                    // Only the 1st and every 40th chunk are logged.
                    rcCount++; rcChars += reasoningChunk.Length;
                    var now = DateTime.Now; rcFirst ??= now;
                    if (rcCount == 1 || rcCount % 40 == 0) LoggerService.LogDebug($"🧠 thinking #{rcCount} +{reasoningChunk.Length}ch total={rcChars} dt={ (now-rcFirst.Value).TotalSeconds:F1}s head={reasoningChunk[..Math.Min(20,reasoningChunk.Length)]}", "流式");
                    var escaped = JsonSerializer.Serialize(reasoningChunk);
                    var escSessionId = JsonSerializer.Serialize(sessionId);
                    _invokeJS($"onReasoningChunk({escaped},{escSessionId})");
                },
                status =>
                {
                    Services.LoggerService.LogDebug($"🔵 工具状态: {status}", "工具");

                    // If the state is missing, for example after CancelAllSessions cleared the
                    // map, a fresh non-running state is created so tool status still has a place
                    // to be stored.
                    if (!_sessionStates.TryGetValue(sessionId, out var statusState))
                    {
                        statusState = new SessionStreamState();
                        _sessionStates[sessionId] = statusState;
                    }

                    if (status.StartsWith("todo:"))
                    {
                        var json = status["todo:".Length..];
                        var escapedSession = JsonSerializer.Serialize(sessionId);
                        _invokeJS($"onTodoUpdated({json},{escapedSession})");
                        // 诊断：一秒后探测待办面板与输入区的显示状态。
                        _ = Task.Run(async () =>
                        {
                            try { await Task.Delay(1000); } catch { }
                            try
                            {
                                var probe = "(function(){var p=document.getElementById('task-panel');var c=document.getElementById('composer-panel');return JSON.stringify({lc:window.__todoLastCall||null,err:window.__todoError||null,t:(document.title||'').slice(0,24),disp:p?p.style.display:'NA',pd:getComputedStyle(p).display,pVis:p?getComputedStyle(p).display!=='none':false,cDisp:c?c.style.display:'NA',cVis:c?getComputedStyle(c).display!=='none':false,cOff:c?!!c.offsetParent:false})})()";
                                _invokeJS(probe);
                            }
                            catch (Exception) { }
                        });

                        return;
                    }

                    // When the segment index parses, unsent buffered text is dropped, the segment
                    // is removed from the state, and the page is told its index. An unparsable
                    // index does nothing but still returns.
                    if (status.StartsWith("segment-discard:"))
                    {
                        var seg = status["segment-discard:".Length..];
                        if (int.TryParse(seg, out var discardSeg))
                        {
                            lock (syncLock) { chunkBuffer.Clear(); }
                            if (_sessionStates.TryGetValue(sessionId, out var discState))
                            {
                                discState.DiscardCurrentSegment();
                            }
                            var escapedSession = JsonSerializer.Serialize(sessionId);
                            _invokeJS($"onStreamDiscardSegment({discardSeg},{escapedSession})");
                        }
                        return;
                    }

                    // Expects "segment:<index>:<timestamp>". For example, "segment:2:123" gives
                    // segIdx 2 and ts 123. A malformed string is ignored.
                    if (status.StartsWith("segment:"))
                    {
                        var parts = status.Split(':');
                        if (parts.Length >= 3
                            && int.TryParse(parts[1], out var segIdx)
                            && long.TryParse(parts[2], out var ts))
                        {
                            string? segFlush = null;
                            lock (syncLock)
                            {
                                // Text buffered so far belongs to the previous segment, so it is
                                // flushed before onStreamSegmentBegin. Restarting the timer gives
                                // the new segment its own 150 ms window.
                                if (chunkBuffer.Length > 0)
                                {
                                    segFlush = chunkBuffer.ToString();
                                    chunkBuffer.Clear();
                                }
                                lastFlush.Restart();
                            }

                            var escapedSession = JsonSerializer.Serialize(sessionId);
                            if (segFlush != null)
                            {
                                _invokeJS($"onStreamChunk({JsonSerializer.Serialize(segFlush)},{escapedSession})");
                            }

                            statusState.CurrentSegment = segIdx;
                            _invokeJS($"onStreamSegmentBegin({segIdx},{ts},{escapedSession})");
                        }
                        return;
                    }

                    // 工具状态记在会话状态上；仅当前会话可见时推送到前端。
                    statusState.ToolStatus = status;
                    if (_getCurrentSessionId() == sessionId)
                    {
                        // The timestamp is recorded only when a status was actually pushed to the
                        // page.
                        statusState.LastToolStatusPush = DateTime.Now;
                        var escapedSessionId = JsonSerializer.Serialize(sessionId);
                        var escapedStatus = JsonSerializer.Serialize(status);
                        _invokeJS($"onToolStatus({escapedStatus},{escapedSessionId})");
                    }
                },
                cts.Token,
                persistUserMessage);

            // This is the text sent in onStreamDone and used for cards, suggestions and profile
            // accumulation.
            fullResponse = result.FinalContent;
            // 停止时运行时不抛出，而是返回 Aborted 的结果：同样记为取消，Followup 留待「继续」
            if (result.Aborted) turnOutcome = "cancelled";
            _onTraceUpdate(sessionId, message, result.Trace);

            int toolCount = result.ToolCallRecords.Count;
            int iterations = result.Iterations;

            string remaining;
            // The final remainder is read under the lock and sent before onStreamDone, so the page
            // holds all streamed text when the done event arrives.
            lock (syncLock) { remaining = chunkBuffer.ToString(); }
            if (remaining.Length > 0)
            {
                var escapedChunk = JsonSerializer.Serialize(remaining);
                var escapedSessSend = JsonSerializer.Serialize(sessionId);
                _invokeJS($"onStreamChunk({escapedChunk},{escapedSessSend})");
            }

            var escapedFull = JsonSerializer.Serialize(fullResponse);
            var sessionJson = JsonSerializer.Serialize(sessionId);
            // Example: 1200 tokens, 3 tool calls and 2 iterations give "Token: 1200 | 工具调用: 3 |
            // 迭代: 2". A truncated result appends the hint, or "内容未写完" when the hint is blank.
            var statsLine = $"Token: {result.TotalTokens} | 工具调用: {toolCount} | 迭代: {iterations}" +
                (result.WasTruncated ? " | 截断: " + (string.IsNullOrWhiteSpace(result.TruncationHint) ? "内容未写完" : result.TruncationHint) : "");
            var escapedStats = JsonSerializer.Serialize(statsLine);
            // Input is capped at 300 characters. Size uses whole kilobytes above 1024 characters,
            // so a 5000-character output shows "4KB" (5000/1024 = 4). Time is blank when
            // StartTimestamp is 0.
            var toolCallSummaries = result.ToolCallRecords.Select(r => new
            {
                toolName = ChatAgentToolService.UnpackToolCallName(r.ToolName, r.Input),
                toolDesc = ChatAgentToolService.GetToolShortDescription(ChatAgentToolService.UnpackToolCallName(r.ToolName, r.Input)),
                input = r.Input.Length > 300 ? r.Input[..300] + "..." : r.Input,
                output = r.Output,
                isError = r.IsError,
                isTruncated = r.IsTruncated,
                time = r.StartTimestamp > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(r.StartTimestamp).LocalDateTime.ToString("HH:mm:ss") : "",

                segment = r.SegmentIndex,
                size = r.Output.Length > 1024 ? $"{r.Output.Length / 1024}KB" : $"{r.Output.Length}B"
            }).ToList();
            // This JSON is serialized twice more before it is sent, so onTurnComplete receives a
            // string whose content is itself a quoted JSON string.
            var turnCompleteStats = JsonSerializer.Serialize(new
            {
                wasTruncated = result.WasTruncated,
                autoContinue = result.CanAutoContinue,
                truncationHint = result.TruncationHint
            });
            // The user-info push is started and not awaited.
            _pushUserInfoAsync();

            // The flag is written as a bare JavaScript true or false literal.
            var duplicate = result.DuplicateOfPrevious ? "true" : "false";
            // onStreamDone and the citation map go out whatever session is visible. Everything in
            // the following block is sent only for the visible session.
            _invokeJS($"onStreamDone({escapedFull},{sessionJson},{duplicate});");
            PushCitationMap(sessionId);

            if (_getCurrentSessionId() == sessionId)
            {
                // All end-of-turn page updates are batched into one script string, so the page
                // receives them in a single call.
                var extraJs = new StringBuilder();
                extraJs.Append($"onAgentStatus({escapedStats});");
                foreach (var cmd in toolCallSummaries)
                {
                    // Each summary becomes JSON and is then serialized again, so onToolCallLog
                    // receives a JSON string.
                    var cmdJson = JsonSerializer.Serialize(cmd);
                    var escapedCmd = JsonSerializer.Serialize(cmdJson);
                    extraJs.Append($"onToolCallLog({escapedCmd});");
                }
                var escapedTurn = JsonSerializer.Serialize(turnCompleteStats);
                extraJs.Append($"onTurnComplete({JsonSerializer.Serialize(escapedTurn)});");

                try
                {
                // 待办栏持续显示直到任务完成；无待办时清空面板。
                var todoItemsFinal = TodoStore.Get(sessionId);
                if (todoItemsFinal.Count > 0)
                {
                    {
                        var todoJson = JsonSerializer.Serialize(todoItemsFinal);
                        extraJs.Append($"onTodoUpdated({todoJson},{JsonSerializer.Serialize(sessionId)});");
                    }
                }
                else
                {
                    extraJs.Append($"onTodoUpdated([],{JsonSerializer.Serialize(sessionId)});");
                }
                }
                catch { }

                // budgetTokens is a fixed value in this payload. The hint is set only when the
                // result was truncated.
                var loadStatsJson = JsonSerializer.Serialize(new
                {
                    totalTokens = result.TotalTokens,
                    budgetTokens = 300000,
                    toolCalls = toolCount,
                    iterations = iterations,
                    hint = result.WasTruncated ? "上下文已截断" : ""
                });
                extraJs.Append($"onTokenStats({JsonSerializer.Serialize(loadStatsJson)});");
                LoggerService.LogDebug("📱 send path: onTokenStats status events", "ChatStreaming");

                var actionCards = ChatActionCardBuilder.BuildActionCards(result, fullResponse);
                if (actionCards.Count > 0)
                {
                    var cardsPayload = JsonSerializer.Serialize(new { actions = actionCards });
                    extraJs.Append($"onActionCard({JsonSerializer.Serialize(cardsPayload)},{JsonSerializer.Serialize(sessionId)});");
                }

                // Fallback suggestions are generated only when the response does not already
                // contain suggestions.
                if (!SuggestionFallbackGenerator.ResponseHasSuggestions(fullResponse))
                {
                    var fallback = SuggestionFallbackGenerator.Generate(result, fullResponse,
                        WorkspaceService.ActiveProjectName);
                    if (fallback != null && fallback.Count > 0)
                    {
                        var payload = JsonSerializer.Serialize(new { suggestions = fallback.Select(s => new { label = s.Item1, prompt = s.Item2 }) });
                        extraJs.Append($"onSuggestions({JsonSerializer.Serialize(payload)});");
                    }
                }

                _profileSuggestionCounter++;
                // The counter advances only in this visible-session block, so background turns do
                // not count. On the fifth turn it resets even when no research area is found, and
                // the first of up to three areas seeds two prompts.
                if (_profileSuggestionCounter >= 5 && _agentProfile != null)
                {
                    _profileSuggestionCounter = 0;
                    var topics = _agentProfile.GetResearchAreas(3);
                    if (topics.Count > 0)
                    {
                        var topic = topics[0];
                        var suggestions = new[]
                        {
                            new { label = "检索最新文献", prompt = $"在「{topic}」领域检索最新研究文献" },
                            new { label = "生成综述", prompt = $"帮我生成一篇关于「{topic}」的文献综述" }
                        };
                        var payload = JsonSerializer.Serialize(new { suggestions = suggestions });
                        extraJs.Append($"onSuggestions({JsonSerializer.Serialize(payload)});");
                    }
                }

                // onAgentStatus is always appended above, so this condition always holds.
                if (extraJs.Length > 0)
                {
                    _invokeJS(extraJs.ToString());
                }
            }

            // Refreshes the session list after the 300 ms delay without awaiting.
            _ = DebounceLoadSessionsAsync();

            // Accumulate user profile from this conversation (fire-and-forget)
            if (ShouldTriggerAccumulation(message, fullResponse))
            {
                // The project is read before Task.Run. Accumulation errors are swallowed, and the
                // learning status is queued on the dispatcher only after accumulation succeeds.
                var project = _chatService.GetSessionProject(sessionId);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _agentProfile!.AccumulateFromConversationAsync(message, fullResponse, null, project);
                        _dispatcher.InvokeAsync(() => _showLearningStatusAsync());
                    }
                    catch (Exception) { }
                });
            }
        }
        catch (OperationCanceledException)
        {
            var escapedSession = JsonSerializer.Serialize(sessionId);
            // Cancellation shows '已停止' in the stream instead of a friendly error message.
            _invokeJS("onStreamError('已停止'," + escapedSession + ")");
            turnOutcome = "cancelled";
        }
        catch (Exception ex)
        {
            LoggerService.LogError("chat_stream_failed", ex);
            // 复制到局部变量后交给调度器异步推送错误。
            var ex2 = ex;
            _dispatcher.InvokeAsync(() =>
            {
                var escapedMessage = JsonSerializer.Serialize(AiErrorPresenter.Friendly(ex2.Message));
                var escapedSession = JsonSerializer.Serialize(sessionId);
                _invokeJS($"onStreamError({escapedMessage},{escapedSession})");
            });
            turnOutcome = "failed";
        }
        finally
        {
            // The state may already be gone, for example after CancelAllSessions, in which case
            // there is nothing to mark.
            if (_sessionStates.TryGetValue(sessionId, out var s))
            {
                s.IsRunning = false;
            }

            // 只回收本轮自己创建的 token
            if (_sessionTokens.TryGetValue(sessionId, out var finCts))
            {
                // The comparison is by reference, so a newer turn's token stored under the same id
                // is kept and not disposed.
                if (finCts == cts)
                {
                    _sessionTokens.Remove(sessionId);
                    try { finCts.Dispose(); } catch { }
                }
            }

            // 操作 P：本轮结束，刷新收件箱队列状态。
            PushInboxState(sessionId);

            // 本轮正常完成时才把剩余插话转为 Followup 并送出下一条；取消或失败时不送。
            if (turnOutcome == "done")
            {
                // Leftover Steer items become Followups, and then exactly one Followup is
                // dequeued. The rest wait for the finally blocks of later turns.
                if (InputInbox.Instance.PromoteSteeringToFollowup(sessionId) > 0)
                {
                    PushInboxState(sessionId);
                }
                if (InputInbox.Instance.TryDequeueFollowup(sessionId, out var next))
                {
                    PushInboxState(sessionId);
                    _invokeJS($"onInboxDelivered({JsonSerializer.Serialize(next.Text)},{JsonSerializer.Serialize(sessionId)});");
                    // The next turn goes through the dispatcher, so it starts after this call has
                    // finished its finally block, and it targets this session explicitly.
                    _ = _dispatcher.InvokeAsync(() => SendMessageAsync(next.Text, InboxKind.Followup, sessionId, true));
                }
            }

            // A failure in the host callback is swallowed so it cannot escape the finally block.
            try { _notifyTurnFinished(sessionId, turnOutcome); } catch (Exception) { }
        }

    }

    // ---------------------------------------------------------------- 操作 P 输入收件箱：队列可见化 ----------------------------------------------------------------

    /// <summary>
    /// 推送会话的收件箱队列状态到输入区「待发送」托盘：
    /// { count: 总数, followups: 待发送数, steers: 插话数, injects: 待注入数, items: [ { id, kind, text, preview } ] } → onInboxUpdated。
    /// </summary>
    private void PushInboxState(string sessionId)
    {
        try
        {
            // Peek gives a snapshot used for counts per kind and for items. The preview is cut to
            // 60 characters plus an ellipsis, while text keeps the full message. Errors are
            // swallowed.
            var snapshot = InputInbox.Instance.Peek(sessionId);
            var stats = new
            {
                count = snapshot.Count,
                followups = snapshot.Count(i => i.Kind == InboxKind.Followup),
                steers = snapshot.Count(i => i.Kind == InboxKind.Steer),
                injects = snapshot.Count(i => i.Kind == InboxKind.Inject),
                items = snapshot
                    .Select(i => new
                    {
                        id = i.Id,
                        kind = InputInbox.KindName(i.Kind),
                        text = i.Text,
                        preview = i.Text.Length <= 60 ? i.Text : i.Text[..60] + "…",
                    })
                    .ToList()
            };
            _invokeJS($"onInboxUpdated({JsonSerializer.Serialize(stats)},{JsonSerializer.Serialize(sessionId)});");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 打断当前会话的执行。
    /// keepInbox 为 true 时：把 <c>Steer</c> 转为 <c>Followup</c>，清除 <c>Inject</c>，返回转正的条数；
    /// 为 false 时：清空整个收件箱，返回清除的条数。
    /// </summary>
    public int InterruptSession(string sessionId, bool keepInbox = true)
    {
        // Cancelling makes the running turn end as cancelled, so its finally block neither
        // promotes nor dequeues. This method does the promotion itself when keepInbox is true.
        if (string.IsNullOrWhiteSpace(sessionId)) return 0;

        // A. 硬终止当前执行（打断 AI）
        if (_sessionTokens.TryGetValue(sessionId, out var cts))
        {
            // Only Cancel is called here. Removing and disposing the token is left to the turn's
            // own finally block.
            try { cts.Cancel(); } catch {}
        }

        int promoted = 0;
        int cleared = 0;

        if (keepInbox)
        {
            // B. 把插话项转为随后执行的 Followup
            promoted = InputInbox.Instance.PromoteSteeringToFollowup(sessionId);
            // C. 清除待注入的 Inject 项，Followup 保留
            cleared = InputInbox.Instance.ClearKind(sessionId, InboxKind.Inject);
        }
        else
        {
            // D. 作废：清空该会话的全部队列
            cleared = InputInbox.Instance.Clear(sessionId);
        }

        // 审计：打断对队列的处置完整留痕
        var curTurn = TurnJournal.Instance.RunningTurn(sessionId);
        TurnJournal.Instance.Append(sessionId, curTurn, 0, "inbox/interrupted",
            new { keepInbox, promoted, dropped = cleared });
        PushInboxState(sessionId);

        // The return value is the number promoted when keeping, or the number removed when
        // discarding. Injects dropped while keeping are journaled but not returned.
        return keepInbox ? promoted : cleared;
    }

    public bool RemoveInboxItem(string sessionId, string itemId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(itemId)) return false;
        // The journal entry and tray refresh happen only when an item was actually removed.
        var ok = InputInbox.Instance.Remove(sessionId, itemId);
        if (ok)
        {
            var curTurn = TurnJournal.Instance.RunningTurn(sessionId);
            TurnJournal.Instance.Append(sessionId, curTurn, 0, "inbox/removed", new { itemId });
            PushInboxState(sessionId);
        }
        return ok;
    }

    /// <summary>会话重渲后重新推送队列托盘状态。</summary>
    public void RefreshInboxState(string sessionId) => PushInboxState(sessionId);

    /// <summary>收件箱「清除全部」——清空该会话下所有待发送消息（Followup/Steer/Inject）。</summary>
    public int ClearInbox(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return 0;
        // The journal records only a non-zero clear, but the tray is pushed every time so the page
        // matches the inbox.
        var cleared = InputInbox.Instance.Clear(sessionId);
        if (cleared > 0)
        {
            var curTurn = TurnJournal.Instance.RunningTurn(sessionId);
            TurnJournal.Instance.Append(sessionId, curTurn, 0, "inbox/cleared", new { count = cleared });
        }
        PushInboxState(sessionId);
        return cleared;
    }

    public bool ResumeInbox(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return false;

        // If a round is already running, do nothing
        if (_sessionStates.TryGetValue(sessionId, out var running) && running.IsRunning)
        {
            return false;
        }

        // Only one Followup is sent per call; any others wait for the finally block of the turn
        // this call starts.
        if (!InputInbox.Instance.TryDequeueFollowup(sessionId, out var next))
        {
            return false;
        }

        PushInboxState(sessionId);
        _invokeJS($"onInboxDelivered({JsonSerializer.Serialize(next.Text)},{JsonSerializer.Serialize(sessionId)});");
        // persistUserMessage is true, so the resumed text is stored like a typed message.
        _ = _dispatcher.InvokeAsync(() => SendMessageAsync(next.Text, InboxKind.Followup, sessionId, true));
        return true;
    }

    public string? ProcessSoulDirectives(string message)
    {
        // Each of the four patterns uses only its first match, so a message may trigger at most
        // one action per kind.
        if (_agentProfile == null || string.IsNullOrWhiteSpace(message)) return null;

        var actions = new List<string>();

        // The separator may be a colon or whitespace. Example: "记住：投稿前先查重。" yields the fact
        // "投稿前先查重", whose 6 characters fall in the 3 to 99 range, so it is stored.
        var rememberMatch = System.Text.RegularExpressions.Regex.Match(message, @"(?:记住|记录|请记住)[：:\s]+(.+?)(?:[。！\n]|$)");
        if (rememberMatch.Success)
        {
            var fact = rememberMatch.Groups[1].Value.Trim();
            if (fact.Length > 2 && fact.Length < 100)
            {
                _agentProfile.AppendKnowledge(fact);
                actions.Add($"已记住：「{fact}」");
            }
        }

        // Forget requires a colon. Removal is tried in every section from the database, and the
        // note reports a hit or a miss either way.
        var forgetMatch = System.Text.RegularExpressions.Regex.Match(message, @"(?:忘掉|忘记|删除记忆)[：:]\s*(.+?)(?:[。！\n]|$)");
        if (forgetMatch.Success)
        {
            var content = forgetMatch.Groups[1].Value.Trim();
            if (content.Length > 2)
            {
                var removed = false;
                var sections = _agentProfile.GetAllSectionNamesFromDB();
                foreach (var sec in sections)
                {
                    if (_agentProfile.RemoveEntryFromSoulDB(sec, content))
                        removed = true;
                }
                if (removed) actions.Add($"已忘掉与「{content}」相关的记忆");
                else actions.Add($"未找到与「{content}」匹配的记忆条目");
            }
        }

        // A colon is optional after "是". The area must be 3 to 49 characters after trimming.
        var areaMatch = System.Text.RegularExpressions.Regex.Match(message, @"(?:我的)?研究方向(?:是|：|:)\s*(.+?)(?:[。！\n]|$)");
        if (areaMatch.Success)
        {
            var area = areaMatch.Groups[1].Value.Trim();
            if (area.Length > 2 && area.Length < 50)
            {
                _agentProfile.AppendResearchArea(area);
                actions.Add($"已记录研究方向：「{area}」");
            }
        }

        // A colon is required after the verb. The preference must be 3 to 79 characters after
        // trimming.
        var prefMatch = System.Text.RegularExpressions.Regex.Match(message, @"(?:我(?:偏好|习惯|喜欢))[：:]\s*(.+?)(?:[。！\n]|$)");
        if (prefMatch.Success)
        {
            var pref = prefMatch.Groups[1].Value.Trim();
            if (pref.Length > 2 && pref.Length < 80)
            {
                _agentProfile.AppendUserPreference(pref);
                actions.Add($"已记录偏好：「{pref}」");
            }
        }

        // Null means no note is added to the prompt and no toast is shown.
        if (actions.Count == 0) return null;

        // This header is the same text the send path strips when it builds the toast.
        var note = "## 系统提示\n";
        note += "用户刚才通过自然语言指令更新了记忆系统：\n";
        foreach (var a in actions) note += $"- {a}\n";
        note += "\n请在回复中简要确认这些更改已生效。";
        return note;
    }

    // ---------------------------------------------------------------- L26: 上下文压缩按钮 ----------------------------------------------------------------

    public async Task CompressConversationAsync()
    {
        // Works only on the visible session. When compaction is not applied, a toast explains why
        // and the message list is not reloaded.
        var sessionId = _getCurrentSessionId();
        if (_chatService == null || sessionId == null) return;
        try
        {
            _invokeJS("showToast('正在压缩对话...')");
            var result = await _chatService.CompactSessionNowAsync(sessionId);
            if (!result.Applied)
            {
                _invokeJS("showToast('当前上下文还不够长，暂时不需要压缩')");
                return;
            }
            _invokeJS($"showToast('已压缩：保留最近 {result.KeptRecent} 条消息')");
            _loadMessages(sessionId);
        }
        catch (Exception ex)
        {
            LoggerService.LogError("chat_manual_compress_failed", ex);
            var escaped = JsonSerializer.Serialize("压缩失败：" + AiErrorPresenter.Friendly(ex.Message));
            _invokeJS("showToast(" + escaped + ")");
        }
    }

    // ---------------------------------------------------------------- L27: 学习检查 + 偏好增量 ----------------------------------------------------------------

    /// <summary>
    /// 判断本次对话有沉淀价值，从而触发画像/灵魂的增量学习。
    /// 简单的寒暄/确认/短问（"好的"/"继续"等）会浪费一次 LLM 调用，统一跳过。
    /// 有足够消息长度和内容才值得预占学习预算。
    /// </summary>
    public static bool ShouldTriggerAccumulation(string userMessage, string response)
    {
        // Example: a 20-character question with a 90-character reply totals 110, which is under
        // 120, so no accumulation happens. The total uses the untrimmed message.
        if (string.IsNullOrWhiteSpace(userMessage) || userMessage.Trim().Length < 15) return false;
        if (userMessage.Length + response.Length < 120) return false;

        // 跳过单轮寒暄/确认/短回复
        var trimmed = userMessage.Trim();
        if (trimmed is "好的" or "OK" or "ok" or "谢谢" or "是的" or "可以" or "Thanks"
            or "明白了" or "知道了" or "嗯" or "好" or "对" or "懂" or "行")
            return false;
        if (trimmed.Length < 10)
        {
            var shortIndicators = new[] { "继续", "?", "？", "Next", "next" };
            if (shortIndicators.Contains(trimmed))
                return false;
        }
        return true;
    }

}
