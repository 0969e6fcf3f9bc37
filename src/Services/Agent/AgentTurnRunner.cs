/*
 * Wraps one agent turn in journal bookkeeping. When a session id is present, it runs recovery for
 * the journal key, takes the next turn number, opens the turn and logs a prompt version. It then
 * runs the runtime and closes the turn with a status, even when the run throws. Without a session
 * id the runtime runs as turn 0 and nothing is journaled. Sub-agents get their own journal key, so
 * their turns are counted apart from the parent's.
 */
namespace AcademicPaperAssistant.Services.Agent;

using System;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

/// Turn 包装层：recover → BeginTurn → RunTurnAsync(…, turn, ct) → EndTurn。会话号来自 ChatAgentToolService.CurrentSessionId。
public sealed class AgentTurnRunner
{
    private readonly AgentRuntime _runtime;
    private readonly TurnJournal _journal;
    private readonly TurnRecoveryService _recovery;

    public AgentTurnRunner(AgentRuntime runtime, TurnJournal? journal = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        // With no journal passed, the shared TurnJournal.Instance is used, and recovery is built
        // over the same journal.
        _journal = journal ?? TurnJournal.Instance;
        _recovery = new TurnRecoveryService(_journal);
    }

    /// <summary>
    /// Gives an empty string instead of null when no session is current, and RunTurnAsync treats
    /// blank as "do not journal".
    /// </summary>
    public string SessionId => ChatAgentToolService.CurrentSessionId ?? "";

    public async Task<TurnResult> RunTurnAsync(
        string userMessage,
        Action<string> onChunk,
        Action<string>? onReasoningChunk,
        Func<PermissionRequest, Task<PermissionElevationChoice>> asyncPrompter,
        CancellationToken ct = default)
    {
        var sid = SessionId;
        if (string.IsNullOrWhiteSpace(sid))
            return await _runtime.RunTurnAsync(userMessage, onChunk, onReasoningChunk, asyncPrompter, 0, ct).ConfigureAwait(false);

        // 子代理使用独立的 journal 键 = 父会话 + 子 trace 尾段
        string journalSessionId = sid;
        if (_runtime.IsSubAgent)
        {
            // With parent session "s1" and TraceId "t9", the key becomes "s1~t9". A blank TraceId
            // gets a new random "sub-" plus 8 hex characters on every call, so those turns never
            // share a key.
            var trace = string.IsNullOrWhiteSpace(_runtime.TraceId)
                ? "sub-" + Guid.NewGuid().ToString("N")[..8]
                : _runtime.TraceId;
            journalSessionId = sid + "~" + trace;
            // The runtime is given the same key so what it writes lands under the sub-agent's
            // journal key.
            _runtime.JournalSessionIdOverride = journalSessionId;
        }

        _recovery.Recover(journalSessionId);

        int turn = _journal.NextTurn(journalSessionId);
        _journal.BeginTurn(journalSessionId, turn, null);
        _journal.Append(journalSessionId, turn, 0, "prompt_version", new { version = "2026-11-22.4" });

        try
        {
            var result = await _runtime.RunTurnAsync(userMessage, onChunk, onReasoningChunk, asyncPrompter, turn, ct).ConfigureAwait(false);
            // Precedence: the aborted flag or the manual-stop reason wins over truncation, then
            // truncated, else completed.
            string status = result.Aborted || result.TruncationReason == "用户手动停止" ? "aborted"
                : result.WasTruncated ? "truncated" : "completed";
            _journal.EndTurn(journalSessionId, turn, status, result.TruncationReason, null, result.TotalTokens);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as aborted with zero tokens and rethrown. Because this catch
            // comes first, cancellation is never logged as "error".
            _journal.EndTurn(journalSessionId, turn, "aborted", "用户取消", null, 0);
            throw;
        }
        catch (Exception ex)
        {
            _journal.EndTurn(journalSessionId, turn, "error", ex.Message, null, 0);
            throw;
        }
    }
}
