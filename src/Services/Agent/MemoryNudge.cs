/*
 * Counts user turns per session in process memory and returns a fixed reminder text on every
 * IntervalTurns-th turn, up to MaxPerSession reminders per session. Next both advances the count
 * and decides whether to remind. Reset drops both counters so that a session starts over.
 */
using System.Collections.Concurrent;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 周期性记忆提醒 —— nudge 机制。
/// 目的：让"沉淀"真的发生，而不是只有模型拍脑袋时才想起来记。
///
/// 策略（保守到几乎不打扰）：
/// - 按会话统计进入 agent 调度流程的用户轮次
/// - 每累计 IntervalTurns（默认 8）轮合成提醒一次
/// - 单会话最多提醒 MaxPerSession（默认 3）次
/// - 提醒文案极简，只提醒"如果有就存"，不偷偷替用户存任何东西
///
/// 会话统计是进程内字典，只影响"该不该提醒"，不落库 ——
/// 重启后从头计数也没大关系。
/// </summary>
public static class MemoryNudge
{
    /// <summary>每多少轮触发一次（0 = 禁用）</summary>
    public static int IntervalTurns { get; set; } = 8;

    /// <summary>单会话最多提醒次数</summary>
    public static int MaxPerSession { get; set; } = 3;

    /// <summary>
    /// Turns seen per session id. Keys compare ordinally, so ids that differ only in case are
    /// counted separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _turns = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, int> _nudges = new(StringComparer.Ordinal);

    /// <summary>
    /// 记录一轮（= 进入 agent 调度流程的一个用户轮次），若命中提醒窗口则返回提醒文本，否则 null。
    /// </summary>
    public static string? Next(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return null;

        // The turn is counted before either limit is checked, so turns keep accumulating even
        // after reminders stop.
        var turns = _turns.AddOrUpdate(sessionId, 1, (_, v) => v + 1);
        var nudged = _nudges.TryGetValue(sessionId, out var c) ? c : 0;
        if (nudged >= MaxPerSession) return null;
        // With the defaults, turns 8, 16 and 24 each return the text. From turn 32 on, the stored
        // nudge count of 3 blocks it. An interval of 0 or less disables reminders entirely.
        if (IntervalTurns <= 0 || turns % IntervalTurns != 0) return null;

        _nudges[sessionId] = nudged + 1;
        return BuildText();
    }

    /// <summary>清会话计数（对话被 /clear 后可调用，让新对话重新计轮次）</summary>
    public static void Reset(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        _turns.TryRemove(sessionId, out _);
        _nudges.TryRemove(sessionId, out _);
    }

    private static string BuildText() => string.Join('\n',
        "## 记忆沉淀提醒（自动，可忽略）",
        "请快速自查本轮是否产生了值得长期保留的信息，如有请调用 save_memory：",
        "- 用户偏好/习惯/格式要求 → type=preference",
        "- 可复用的事实/结论 → type=fact",
        "- 复杂任务的可复用做法/流程 → type=skill, scope=procedural",
        "- 踩坑或被用户纠正的错误 → type=lesson, scope=procedural",
        "若本轮无新增可沉淀内容，请忽略本提醒，不要强行保存。",
        "（同一条会话记忆若反复被召回，记忆页会出现「晋升到项目/全局」的建议，由用户决定是否采纳。）");
}
