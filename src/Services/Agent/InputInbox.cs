/*
 * Holds pending user input per session in memory, in submission order. Every operation on every
 * session runs under one lock. Enqueue rejects blank session ids and blank text and appends a
 * trimmed item. Drain, TryDequeueFollowup, Remove, Clear and ClearKind take items out, and each
 * drops a session's entry once its list is empty, so no session keeps an empty list.
 * PromoteSteeringToFollowup changes the kind in place, which keeps each item's position. For a
 * blank session id, the reading and removing methods return an empty result, false or 0 instead of
 * throwing.
 */
using System.Collections.Concurrent;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>队列消息类型（PlanDesign §4.13）。</summary>
public enum InboxKind
{
    /// <summary>跟进：等当前 turn 结束后顺序处理（用户在忙时追加的下一条要求）。</summary>
    Followup,
    /// <summary>转向：中断当前执行工具，下一循环步把内容作为用户输入处理。</summary>
    Steer,
    /// <summary>注入：当前 turn 内追加到上下文，不触发新 turn。</summary>
    Inject,
}

/// <summary>
/// 会话内待办消息（PlanDesign §4.13）：纯文本 + kind。
/// </summary>
public sealed record InboxItem(
    string Id,
    string SessionId,
    InboxKind Kind,
    string Text,
    DateTimeOffset CreatedAt);

/// <summary>
/// 会话输入队列（PlanDesign §4.13）。按 sessionId 分队列的进程级单例。
/// </summary>
public sealed class InputInbox
{
    /// <summary>
    /// Instance is created on first access. Objects made through the public constructor have their
    /// own queues, separate from Instance.
    /// </summary>
    private static readonly Lazy<InputInbox> _instance = new(() => new InputInbox());
    public static InputInbox Instance => _instance.Value;

    /// <summary>
    /// One lock covers all sessions, so calls for different sessions also wait on each other.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Session keys ignore case, so "Abc" and "abc" share one queue.
    /// </summary>
    private readonly Dictionary<string, List<InboxItem>> _queues =
        new(StringComparer.OrdinalIgnoreCase);

    public InputInbox()
    {
    }

    /// <summary>入队（按提交顺序尾部追加）。</summary>
    public InboxItem Enqueue(string sessionId, string text, InboxKind kind)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            throw new ArgumentException("sessionId 不能为空", nameof(sessionId));
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("消息内容不能为空", nameof(text));

        // The Id is the first 12 hex digits of a 32-digit GUID in "N" format. The session id is
        // stored exactly as passed.
        var item = new InboxItem(
            Guid.NewGuid().ToString("N")[..12],
            sessionId,
            kind,
            text.Trim(),
            DateTimeOffset.UtcNow);

        lock (_gate)
        {
            // A session's list is created on its first item.
            if (!_queues.TryGetValue(sessionId, out var list))
                _queues[sessionId] = list = new List<InboxItem>();
            list.Add(item);
        }

        return item;
    }

    /// <summary>按 kind 取出队列中所有匹配消息（取出即从队列移除），保持提交顺序。</summary>
    public IReadOnlyList<InboxItem> Drain(string? sessionId, InboxKind kind)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return Array.Empty<InboxItem>();

        lock (_gate)
        {
            if (!_queues.TryGetValue(sessionId, out var list))
                return Array.Empty<InboxItem>();

            // Selecting and removing with the same predicate inside one lock means the returned
            // items are exactly the ones removed, in submission order.
            var taken = list.Where(i => i.Kind == kind).ToList();
            if (taken.Count == 0)
                return Array.Empty<InboxItem>();

            list.RemoveAll(i => i.Kind == kind);
            // An empty list is dropped so that Count and Peek see no entry for the session.
            if (list.Count == 0)
                _queues.Remove(sessionId);
            return taken;
        }
    }

    /// <summary>取出该会话全部 Steer 消息（按提交顺序）。</summary>
    public IReadOnlyList<InboxItem> DrainSteering(string? sessionId) =>
        Drain(sessionId, InboxKind.Steer);

    /// <summary>取出该会话全部 Inject 消息（按提交顺序）。</summary>
    public IReadOnlyList<InboxItem> DrainInjects(string? sessionId) =>
        Drain(sessionId, InboxKind.Inject);

    /// <summary>取出最早的一条 Followup（无则 false）——turn 收尾后的 followup 接力用。</summary>
    public bool TryDequeueFollowup(string? sessionId, out InboxItem? item)
    {
        // item is null on every false path.
        item = null;
        if (string.IsNullOrWhiteSpace(sessionId))
            return false;

        lock (_gate)
        {
            if (!_queues.TryGetValue(sessionId, out var list))
                return false;

            // Only the earliest Followup is taken, and items of other kinds ahead of it stay. For
            // example, [Steer, Followup A, Followup B] returns A and leaves [Steer, B].
            item = list.FirstOrDefault(i => i.Kind == InboxKind.Followup);
            if (item == null)
                return false;

            list.Remove(item);
            if (list.Count == 0)
                _queues.Remove(sessionId);
            return true;
        }
    }

    /// <summary>只读快照（不出队，供状态展示）。</summary>
    public IReadOnlyList<InboxItem> Peek(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return Array.Empty<InboxItem>();

        // ToArray copies the list, so later queue changes do not alter the returned snapshot.
        lock (_gate)
            return _queues.TryGetValue(sessionId, out var list)
                ? list.ToArray()
                : Array.Empty<InboxItem>();
    }

    /// <summary>队列中待处理条数（所有类型）。</summary>
    public int Count(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return 0;

        lock (_gate)
            return _queues.TryGetValue(sessionId, out var list) ? list.Count : 0;
    }

    /// <summary>跳过/删除队列中一条待处理消息（按 Id）。</summary>
    public bool Remove(string? sessionId, string itemId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(itemId))
            return false;

        lock (_gate)
        {
            if (!_queues.TryGetValue(sessionId, out var list))
                return false;

            // Ids are matched case-sensitively, unlike session keys.
            var removed = list.RemoveAll(i => string.Equals(i.Id, itemId, StringComparison.Ordinal));
            if (list.Count == 0)
                _queues.Remove(sessionId);
            return removed > 0;
        }
    }

    /// <summary>把残留的 Steer 消息提升为 Followup（turn 已结束时没有循环步可消费）。</summary>
    public int PromoteSteeringToFollowup(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return 0;

        lock (_gate)
        {
            if (!_queues.TryGetValue(sessionId, out var list))
                return 0;

            var promoted = 0;
            // Records are immutable, so `with` puts a new record into the same slot and keeps its
            // Id, text, time and position. For example, [Followup, Steer, Inject] becomes
            // [Followup, Followup, Inject] and returns 1.
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Kind != InboxKind.Steer)
                    continue;
                list[i] = list[i] with { Kind = InboxKind.Followup };
                promoted++;
            }

            return promoted;
        }
    }

    /// <summary>清空会话队列（停止/取消时调用）。返回清掉的条数。</summary>
    public int Clear(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return 0;

        lock (_gate)
        {
            if (!_queues.TryGetValue(sessionId, out var list))
                return 0;
            var n = list.Count;
            // The whole session entry is removed, whatever the kinds.
            _queues.Remove(sessionId);
            return n;
        }
    }

    /// <summary>只清指定 kind 的消息（保留其他类型）。返回清掉的条数。</summary>
    public int ClearKind(string? sessionId, InboxKind kind)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return 0;

        lock (_gate)
        {
            if (!_queues.TryGetValue(sessionId, out var list))
                return 0;
            // Removing every item of a kind can empty the list, which is then dropped below.
            var n = list.RemoveAll(i => i.Kind == kind);
            if (list.Count == 0)
                _queues.Remove(sessionId);
            return n;
        }
    }

    /// <summary>
    /// An undefined enum value falls back to its lowercased ToString, so (InboxKind)7 gives "7".
    /// </summary>
    public static string KindName(InboxKind kind) => kind switch
    {
        InboxKind.Followup => "followup",
        InboxKind.Steer => "steer",
        InboxKind.Inject => "inject",
        _ => kind.ToString().ToLowerInvariant(),
    };
}
