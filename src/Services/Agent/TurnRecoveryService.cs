/*
 * Closes turns left running, such as after a crash, by asking the journal for open turns and
 * ending each one as interrupted with zero tokens. RecoverAll repeats this for every session the
 * journal reports.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 高级恢复服务。负责在进程启动或明确需要恢复时，
/// 找出残留的 running turn 并将其标记为 interrupted。
/// 不负责自动重放。
/// </summary>
public sealed class TurnRecoveryService
{
    private readonly TurnJournal _journal;

    public TurnRecoveryService(TurnJournal? journal = null)
    {
        _journal = journal ?? TurnJournal.Instance;
    }

    /// <summary>
    /// 扫描指定会话的 open turn 并标记为 interrupted。
    /// 返回被恢复的轮次列表。
    /// </summary>
    public IReadOnlyList<int> Recover(string sessionId)
    {
        var openTurns = _journal.FindOpenTurns(sessionId);
        foreach (var turn in openTurns)
        {
            _journal.EndTurn(sessionId, turn,
                status: "interrupted",
                reason: "进程异常中断或上一轮未正常结束",
                totalTokens: 0);
        }
        // Returns the list as found, so its length is the number of turns closed.
        return openTurns;
    }

    /// <summary>
    /// 扫描所有会话的残留 running turn 并恢复。
    /// </summary>
    public int RecoverAll()
    {
        int recovered = 0;
        var sessions = _journal.FindSessionsWithOpenTurns();
        foreach (var sid in sessions)
        {
            var count = Recover(sid).Count;
            recovered += count;
        }
        // This is the sum of turns closed across all sessions, not the number of sessions.
        return recovered;
    }
}
