/*
 * Tracks how many conversation turns are running and when the last one ended, in static fields
 * shared across threads. BeginTurn increments the count and returns a scope whose Dispose
 * decrements it and stamps the end time, and BlockReason reads both to decide whether a memory
 * write should wait.
 */
using System;
using System.Threading;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>记忆写入（复盘 / 蒸馏 / 写前备份 / 回滚）的两个"独占条件"。这几件事有一个共同的脾气：
/// 大模型干活要几十秒，而判断要不要动手时只取得到一个快照——快照到落笔之间这段空隙里若多出一条
/// 写入，那条写入就被覆盖（田野发现：一轮正在进行时，它的"写后闭环"正好撞上一次后台蒸馏，把本轮刚
/// 记下的两类条目一起抹掉）。这个类把那段空隙压成 0，两条路线都只拿这两个问题去问它。
///
/// 田野记录：第一性原理.md §25（2026-07-13）。
/// <b>两条路线必须都用它</b>——只有"跑在对话轮次之后"这一条时，当这扇门另一侧连续两轮都在干活时，
/// 蒸馏就会迟到很久，越积越多（记忆条目 28→48 条才自己收了回来）。</summary>
public static class AgentActivity {
    /// <summary>当前正在进行的对话轮次数。<see cref="AgentTurnService.RunAsync"/> 进入时 +1，无论正常结束
    /// 还是抛异常，finally 里一定 -1（否则这个数会永久漂移，后台任务再也不会跑）。</summary>
    private static int _inFlight;
    /// <summary>
    /// CompareExchange with equal values is an atomic read that never changes the field.
    /// </summary>
    public static int InFlightTurns => Interlocked.CompareExchange(ref _inFlight, 0, 0);

    /// <summary>上一轮是什么时候结束的（UTC）。初始化为"现在"——刚启动时不算"安静了很久"。</summary>
    private static long _lastTurnEndedTicks = DateTime.UtcNow.Ticks;
    public static TimeSpan QuietFor => DateTime.UtcNow - new DateTime(Volatile.Read(ref _lastTurnEndedTicks), DateTimeKind.Utc);

    /// <summary>标记"一轮对话正在进行"（进入处调），并在作用域结束时自动撤销。用 using 守住——
    /// 标记忘记撤销，后台任务就永远不跑。</summary>
    public static IDisposable BeginTurn() {
        Interlocked.Increment(ref _inFlight);
        return new TurnScope();
    }

    private sealed class TurnScope : IDisposable {
        private int _disposed;
        public void Dispose() {
            // Exchange turns a repeated Dispose into a no-op, so each scope decrements the count
            // at most once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Interlocked.Decrement(ref _inFlight);
            Volatile.Write(ref _lastTurnEndedTicks, DateTime.UtcNow.Ticks);
        }
    }

    /// <summary>给写记忆的地方用：此刻动笔会不会时机不对，不对就返回原因（调用方把原因写进日志）。
    /// 时机不对指两件事之一——<br/>① 一轮正在进行（它读的是同一批条目，快照就在它手里）；<br/>② 上一轮
    /// 刚结束不久（用户紧接着就会说下一句话，那句话的复盘一到就盖掉这次的结果）。<br/>② 是保底：① 管不到
    /// "这边想动笔时恰好没有轮次在进行、下一轮却紧跟着就来"的空档。</summary>
    public static string? BlockReason(TimeSpan minQuiet) {
        var inFlight = InFlightTurns;
        if (inFlight > 0) return $"有 {inFlight} 个对话轮次正在进行，它与本轮读的是同一批记忆条目";
        var quiet = QuietFor;
        // With minQuiet 30 seconds and the last turn ending 12.7 seconds ago, the reason quotes 12
        // and 30, because the int casts drop fractions.
        if (quiet < minQuiet) return $"上一轮结束仅 {(int)quiet.TotalSeconds} 秒，未到静默门槛 {(int)minQuiet.TotalSeconds} 秒（此刻开工容易和下一轮撞在一起）";
        return null;
    }
}
