/*
 * Aggregates agent-loop telemetry in memory, keyed by session id. A session is opened by
 * BeginSession or created lazily by RecordTurn. Each turn's metrics are summed into shared
 * counters with Interlocked and into per-tool, per-model and per-trace dictionaries, and an
 * interim text report is logged every tenth turn. GetStatusJson reads the same counters, plus
 * compaction and cache-probe records from CompactionLedger, to build a JSON snapshot for a status
 * panel. EndSession removes the session and logs a final report, and sessions started more than 24
 * hours ago are purged every 50 turns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Agent session telemetry — per-turn metrics, tool usage, compression stats.
/// Reports are logged as agent_telemetry type for later analysis.
/// </summary>
public static class AgentTelemetryService
{
    /// <summary>
    /// Shared by all threads. SessionTelemetry objects are fetched from here and mutated in place,
    /// which is why their counters are updated with Interlocked rather than by replacing the entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SessionTelemetry> _sessions = new();
    private static int _reportIntervalTurns = 10; // log interim report every N turns

    /// <summary>Start tracking a new session.</summary>
    public static string BeginSession(string? sessionId = null)
    {
        // When no id is given, it is the first 8 hex digits of a new GUID; the "N" format has no
        // hyphens.
        sessionId ??= Guid.NewGuid().ToString("N")[..8];
        // The indexer overwrites any existing entry with the same id, so calling this again for a
        // live session resets all of its counters.
        _sessions[sessionId] = new SessionTelemetry
        {
            SessionId = sessionId,
            StartTime = DateTime.Now,
        };
        return sessionId;
    }

    /// <summary>End session and return final report.</summary>
    public static string EndSession(string sessionId)
    {
        // An unknown or already ended id returns an empty string and logs nothing. Because
        // TryRemove succeeds for only one caller, the final report is built and logged once per
        // session.
        if (!_sessions.TryRemove(sessionId, out var session))
            return "";
        // The session is already out of the dictionary here, so a later RecordTurn with the same
        // id starts a fresh session through GetOrAdd.
        var report = BuildSessionReport(session);
        LoggerService.Log("agent_telemetry", report);
        return report;
    }

    /// <summary>Record metrics from one AgentLoop turn.</summary>
    public static void RecordTurn(string sessionId, TurnMetrics m)
    {
        // Turns recorded without a prior BeginSession are still tracked, because the session is
        // created here on first use with the current time as its start.
        var session = _sessions.GetOrAdd(sessionId, _ => new SessionTelemetry
        {
            SessionId = sessionId,
            StartTime = DateTime.Now,
        });

        // The counters are incremented atomically because several turns of the same session may be
        // recorded from different threads.
        Interlocked.Increment(ref session.TotalTurns);
        if (m.WasCompressed) Interlocked.Increment(ref session.CompressionCount);
        if (m.WasResumed) Interlocked.Increment(ref session.ResumeCount);
        if (m.WasTruncated) Interlocked.Increment(ref session.TruncationCount);
        Interlocked.Add(ref session.TotalIterations, m.Iterations);
        Interlocked.Add(ref session.TotalToolCalls, m.ToolCallCount);
        Interlocked.Add(ref session.TotalToolErrors, m.ToolErrorCount);
        Interlocked.Add(ref session.TotalOutputTokens, m.OutputTokens);
        Interlocked.Add(ref session.TotalInputTokens, m.InputTokens);
        Interlocked.Add(ref session.TotalCacheHitTokens, m.CacheHitTokens);
        Interlocked.Add(ref session.TotalCacheMissTokens, m.CacheMissTokens);
        Interlocked.Add(ref session.TotalTimeMs, m.TotalTimeMs);

        // Bucket token usage by prompt segment so the user can see
        // where the budget is actually going.
        Interlocked.Add(ref session.TotalPromptSystemTokens, m.PromptSystemTokens);
        Interlocked.Add(ref session.TotalPromptToolSchemaTokens, m.PromptToolSchemaTokens);
        Interlocked.Add(ref session.TotalPromptHistoryTokens, m.PromptHistoryTokens);
        Interlocked.Add(ref session.TotalPromptMemoryTokens, m.PromptMemoryTokens);
        // This is assigned, not summed, so it always holds the prompt size of the most recently
        // recorded turn.
        session.LastPromptTotalTokens = m.PromptTotalTokens;

        // A null model name is counted under "unknown". The first use of a name stores 1, and each
        // later use adds 1.
        session.ModelUsage.AddOrUpdate(m.ModelUsed ?? "unknown", 1, (_, v) => v + 1);

        // Accumulate per-trace cost (input + output tokens) so the panel
        // can show "top expensive traces".
        if (!string.IsNullOrWhiteSpace(m.TraceId))
        {
            // The cost is input plus output tokens. For example, 1200 in and 300 out adds 1500 to
            // that trace's running total. Turns with a blank TraceId are not counted per trace.
            long cost = m.InputTokens + m.OutputTokens;
            session.TraceTokens.AddOrUpdate(m.TraceId, cost, (_, v) => v + cost);
        }

        // Per-tool stats
        foreach (var tr in m.ToolRecords)
        {
            // The first record for a tool creates its ToolStat from that record alone. Later
            // records update the existing instance in place, under a lock on that instance.
            session.ToolStats.AddOrUpdate(tr.ToolName,
                _ => new ToolStat
                {
                    Count = 1,
                    Errors = tr.IsError ? 1 : 0,
                    TotalMs = tr.ElapsedMs,
                },
                (_, v) => { lock (v) { Interlocked.Increment(ref v.Count); if (tr.IsError) Interlocked.Increment(ref v.Errors); Interlocked.Add(ref v.TotalMs, tr.ElapsedMs); } return v; });
        }

        // Log interim report every N turns
        if (session.TotalTurns > 0 && session.TotalTurns % _reportIntervalTurns == 0)
        {
            // TotalTurns is read after this turn's increment, so the report fires on turns 10, 20,
            // 30 and so on.
            LoggerService.Log("agent_telemetry", BuildInterimReport(session));
        }

        // Telemetry sessions would otherwise accumulate without bound on
        // long-running processes. Cleanup every 50 turns.
        if (session.TotalTurns % 50 == 0)
        {
            // This runs on turns 50, 100 and so on. The purge goes by StartTime, so it can remove
            // the current session; its next turn then recreates it with zeroed counters.
            CleanStaleSessions();
        }
    }

    /// <summary>Get session data for the telemetry panel.</summary>
    public static List<SessionTelemetry> GetActiveSessions()
        => _sessions.Values.ToList();

    /// <summary>Get a specific session's summary.</summary>
    public static string GetSessionSummary(string sessionId)
    {
        // A missing session yields a fixed not-found message rather than a report.
        if (!_sessions.TryGetValue(sessionId, out var s))
            return "会话不存在";
        return BuildInterimReport(s);
    }

    /// <summary>Get current session telemetry as JSON for agent_status.</summary>
    public static string GetStatusJson(string? sessionId = null)
    {
        // Without an explicit id, the current chat session from ChatAgentToolService is used. If
        // that is null too, the session is reported as inactive.
        var sid = sessionId ?? ChatAgentToolService.CurrentSessionId;
        if (sid == null) return """{"active":false}""";
        // A known id that has no entry yet, because no turn has been recorded, gets an inactive
        // object with zero turns and a hint message.
        if (!_sessions.TryGetValue(sid, out var s)) return """{"active":false,"turns":0,"msg":"切换到此会话后将自动开始记录"}""";
        // This is the tool success percentage, which is 100 when no tools were called. For
        // example, 20 calls with 3 errors gives 85.0.
        var toolRate = s.TotalToolCalls > 0 ? (s.TotalToolCalls - s.TotalToolErrors) * 100.0 / s.TotalToolCalls : 100;
        var avgIter = s.TotalTurns > 0 ? (double)s.TotalIterations / s.TotalTurns : 0;
        // Aggregate tool stats (top 5 by count)
        var toolStatsArr = new System.Text.Json.Nodes.JsonArray();
        // Only the five most-called tools are listed. avgMs is integer division, and Math.Max
        // guards against a zero count.
        foreach (var kv in s.ToolStats.OrderByDescending(x => x.Value.Count).Take(5))
        {
            toolStatsArr.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = kv.Key,
                ["count"] = kv.Value.Count,
                ["errors"] = kv.Value.Errors,
                ["avgMs"] = kv.Value.TotalMs / Math.Max(1, kv.Value.Count),
            });
        }
        // Top expensive traces by token cost
        var topTraces = new System.Text.Json.Nodes.JsonArray();
        // Only the five traces with the highest accumulated input-plus-output tokens are listed.
        foreach (var kv in s.TraceTokens.OrderByDescending(x => x.Value).Take(5))
        {
            topTraces.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["trace"] = kv.Key,
                ["tokens"] = kv.Value,
            });
        }
        // Model usage breakdown
        var modelArr = new System.Text.Json.Nodes.JsonArray();
        // Every model is listed, in the dictionary's enumeration order, not sorted.
        foreach (var m in s.ModelUsage)
            modelArr.Add(new System.Text.Json.Nodes.JsonObject { ["name"] = m.Key, ["count"] = m.Value });
        // Compaction telemetry (read from per-session ledger if any)
        var lastComp = Compaction.CompactionLedger.List(sid, 1).FirstOrDefault();
        // Surface recent cache-probe samples (post-compaction + baseline)
        // so the panel can show "did the prompt cache survive compaction?".
        var recentProbes = Compaction.CompactionLedger.ListCacheProbes(sid, 8);
        // This takes the first post-compaction probe in the list the ledger returns.
        var lastPostProbe = recentProbes.FirstOrDefault(p => p.Phase == "post_compaction");
        // A baseline probe must be in the normal phase and have a gap under 60,000 ms (one
        // minute).
        var lastBaselineProbe = recentProbes.FirstOrDefault(p => p.Phase == "normal" && p.GapMs < 60_000);
        var probeArr = new System.Text.Json.Nodes.JsonArray();
        // Only six probes are emitted to the panel, but the two ratio probes above were picked
        // from the full list of up to eight.
        foreach (var p in recentProbes.Take(6))
        {
            probeArr.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["phase"] = p.Phase,
                ["hit"] = p.HitTokens,
                ["miss"] = p.MissTokens,
                ["ratio"] = Math.Round(p.CachedRatio, 3),
                ["gapMs"] = p.GapMs,
                ["at"] = p.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm:ss"),
            });
        }
        // The compaction count is always present, even when it is zero and there is no "last"
        // entry.
        var compJson = new System.Text.Json.Nodes.JsonObject
        {
            ["count"] = Compaction.CompactionLedger.Count(sid),
            ["cacheProbes"] = probeArr,
        };
        if (lastComp is not null)
        {
            // "saved" is clamped to 0, so a compaction that increased the token count reports no
            // savings instead of a negative value.
            compJson["last"] = new System.Text.Json.Nodes.JsonObject
            {
                ["trigger"]      = lastComp.Trigger,
                ["provider"]     = lastComp.Provider,
                ["model"]        = lastComp.Model,
                ["tokensBefore"] = lastComp.TokensBefore,
                ["tokensAfter"]  = lastComp.TokensAfter,
                ["saved"]        = Math.Max(0, lastComp.TokensBefore - lastComp.TokensAfter),
                ["keptRecent"]   = lastComp.KeptRecent,
                ["status"]       = lastComp.Status,
                ["at"]           = lastComp.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm"),
                ["head"]         = SummaryHead(lastComp.Summary),
            };
        }
        // Ratios are shown as percentages with one decimal; for example, 0.734 becomes 73.4.
        if (lastPostProbe is not null)
            compJson["cachePostRatio"] = Math.Round(lastPostProbe.CachedRatio * 100.0, 1);
        if (lastBaselineProbe is not null)
            compJson["cacheLatestRatio"] = Math.Round(lastBaselineProbe.CachedRatio * 100.0, 1);
        // Recovery requires the baseline to be at least 0.6 and higher than the post-compaction
        // ratio. For example, post 0.2 and baseline 0.75 gives true, while a baseline of 0.55
        // gives false.
        if (lastPostProbe is not null && lastBaselineProbe is not null)
            compJson["cacheRecovered"] = lastBaselineProbe.CachedRatio >= 0.6
                                          && lastBaselineProbe.CachedRatio > lastPostProbe.CachedRatio;
        // The prompt averages use integer division of long totals. The TotalTurns guards matter
        // because a session from BeginSession can exist with zero turns.
        return new System.Text.Json.Nodes.JsonObject
        {
            ["active"] = true,
            ["turns"] = s.TotalTurns,
            ["iterations"] = s.TotalIterations,
            ["toolCalls"] = s.TotalToolCalls,
            ["toolErrors"] = s.TotalToolErrors,
            ["successRate"] = Math.Round(toolRate, 1),
            ["avgIterPerTurn"] = Math.Round(avgIter, 1),
            ["compressions"] = s.CompressionCount,
            ["resumes"] = s.ResumeCount,
            ["tokensIn"] = s.TotalInputTokens,
            ["tokensOut"] = s.TotalOutputTokens,
            ["cacheHitTokens"] = s.TotalCacheHitTokens,
            ["cacheMissTokens"] = s.TotalCacheMissTokens,
            ["cacheHitRate"] = Math.Round(GetCacheHitRate(s), 1),
            ["elapsedSec"] = Math.Round(s.TotalTimeMs / 1000.0, 1),
            ["prompt"] = new System.Text.Json.Nodes.JsonObject
            {
                ["lastTotal"]      = s.LastPromptTotalTokens,
                ["avgSystem"]      = s.TotalTurns > 0 ? s.TotalPromptSystemTokens     / s.TotalTurns : 0L,
                ["avgToolSchema"]  = s.TotalTurns > 0 ? s.TotalPromptToolSchemaTokens / s.TotalTurns : 0L,
                ["avgHistory"]     = s.TotalTurns > 0 ? s.TotalPromptHistoryTokens    / s.TotalTurns : 0L,
                ["avgMemory"]      = s.TotalTurns > 0 ? s.TotalPromptMemoryTokens     / s.TotalTurns : 0L,
            },
            ["topTools"] = toolStatsArr,
            ["topTraces"] = topTraces,
            ["models"] = modelArr,
            ["compaction"] = compJson,
        }.ToJsonString();
    }

    /// <summary>
    /// Remove sessions that started more than <paramref name="hours"/> ago.
    /// Without this the dictionary grows unbounded on long-running processes.
    /// </summary>
    public static int CleanStaleSessions(int hours = 24)
    {
        // This uses local time, the same clock as StartTime.
        var cutoff = DateTime.Now.AddHours(-hours);
        int removed = 0;
        // A ConcurrentDictionary allows entries to be removed while it is being enumerated, so the
        // purge needs no lock or copy.
        foreach (var kv in _sessions)
        {
            // TryRemove fails if another thread already removed the entry, so each removal is
            // counted once.
            if (kv.Value.StartTime < cutoff && _sessions.TryRemove(kv.Key, out _))
                removed++;
        }
        return removed;
    }

    // ──────────────── Helpers ────────────────

    private static double GetCacheHitRate(SessionTelemetry s)
    {
        // This returns 0 when no cache tokens were recorded. For example, 300 hits and 100 misses
        // gives 75.
        var total = s.TotalCacheHitTokens + s.TotalCacheMissTokens;
        return total > 0 ? s.TotalCacheHitTokens * 100.0 / total : 0;
    }

    private static string SummaryHead(string? summary)
    {
        // Null, empty or whitespace-only summaries produce an empty head.
        if (string.IsNullOrWhiteSpace(summary)) return "";
        // First non-empty line, stripped of leading "#"/">"/"-" decoration so
        // a markdown-headed summary still reads as prose in the panel.
        var line = summary.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        // Asterisks and spaces are also stripped. For example, "## **Result" becomes "Result".
        line = line.TrimStart('#', '>', '-', '*', ' ');
        // A long line is cut to its first 60 characters plus an ellipsis, so the head is at most
        // 61 characters.
        return line.Length > 60 ? line[..60] + "…" : line;
    }

    /// <summary>
    /// Builds a multi-line text snapshot. Sections whose data is all zero are left out.
    /// </summary>
    private static string BuildInterimReport(SessionTelemetry s)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[遥测] 会话 {s.SessionId} (第{s.TotalTurns}轮)");
        sb.AppendLine($"  轮次={s.TotalTurns} 迭代={s.TotalIterations} 工具调用={s.TotalToolCalls}");

        if (s.TotalToolCalls > 0 && s.ToolStats.Count > 0)
        {
            var toolRate = (s.TotalToolCalls - s.TotalToolErrors) * 100.0 / s.TotalToolCalls;
            // This is the mean of per-tool averages, not weighted by call count. For example, one
            // call of 1000 ms and nine calls of 100 ms give (1000 + 100) / 2 = 550, not 190.
            var avgMs = s.ToolStats.Values.Average(v => v.Count > 0 ? v.TotalMs / (double)v.Count : 0);
            sb.AppendLine($"  工具成功率={toolRate:F1}% 平均延迟={avgMs:F0}ms");
        }
        if (s.TotalTimeMs > 0)
            sb.AppendLine($"  总耗时={s.TotalTimeMs / 1000.0:F1}s tokens(in={s.TotalInputTokens} out={s.TotalOutputTokens}) 缓存命中={GetCacheHitRate(s):F0}%");
        // Compressions are labelled L1 and resumes L2.
        if (s.CompressionCount > 0 || s.ResumeCount > 0)
            sb.AppendLine($"  压缩={s.CompressionCount}L1 {s.ResumeCount}L2 截断={s.TruncationCount}");

        // Top failing tools
        if (s.ToolStats.Count > 0)
        {
            // The three tools with the most errors are listed, even when their error count is
            // zero.
            foreach (var kv in s.ToolStats.OrderByDescending(x => x.Value.Errors).Take(3))
                sb.AppendLine($"  ⚠ {kv.Key}: {kv.Value.Count}次调用 {kv.Value.Errors}次失败 ({kv.Value.TotalMs / Math.Max(1, kv.Value.Count)}ms avg)");
        }

        // Model usage
        if (s.ModelUsage.Count > 1)
            sb.AppendLine($"  模型分布: {string.Join(" ", s.ModelUsage.Select(kv => $"{kv.Key}={kv.Value}"))}");

        return sb.ToString();
    }

    /// <summary>
    /// Builds the final report for a session that has already been removed. Unlike the interim
    /// report, it lists every tool, and it prints the model line when at least one model was
    /// recorded.
    /// </summary>
    private static string BuildSessionReport(SessionTelemetry s)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("══════════ Agent 会话遥测报告 ══════════");
        sb.AppendLine($"会话: {s.SessionId}");
        // The duration runs from StartTime to now, rounded to whole minutes.
        sb.AppendLine($"时长: {(DateTime.Now - s.StartTime).TotalMinutes:F0}min");
        sb.AppendLine($"总轮次: {s.TotalTurns}  总迭代: {s.TotalIterations}");
        sb.AppendLine($"工具调用: {s.TotalToolCalls}  成功: {s.TotalToolCalls - s.TotalToolErrors}  失败: {s.TotalToolErrors}"
            + (s.TotalToolCalls > 0 ? $"  ({(s.TotalToolCalls - s.TotalToolErrors) * 100.0 / s.TotalToolCalls:F1}%)" : ""));
        sb.AppendLine($"上下文压缩: L1={s.CompressionCount} L2={s.ResumeCount}  截断: {s.TruncationCount}");
        // Math.Max(1, ...) avoids dividing by zero when no turns were recorded, and the cast keeps
        // the result fractional.
        sb.AppendLine($"Token: 入={s.TotalInputTokens:N0} 出={s.TotalOutputTokens:N0}  平均轮次={(double)s.TotalIterations / Math.Max(1, s.TotalTurns):F1}");
        if (s.TotalCacheHitTokens + s.TotalCacheMissTokens > 0)
            sb.AppendLine($"前缀缓存命中率: {GetCacheHitRate(s):F1}% (命中={s.TotalCacheHitTokens:N0} 未命中={s.TotalCacheMissTokens:N0})");
        // The average turn time is integer division of total milliseconds by the turn count.
        sb.AppendLine($"耗时: {s.TotalTimeMs / 1000.0:F1}s  平均轮次耗时={s.TotalTimeMs / Math.Max(1, s.TotalTurns)}ms");

        if (s.ToolStats.Count > 0)
        {
            sb.AppendLine("\n── 工具明细 ──");
            foreach (var kv in s.ToolStats.OrderByDescending(x => x.Value.Errors))
            {
                var ts = kv.Value;
                sb.AppendLine($"  {kv.Key}: {ts.Count}次 {(ts.Errors > 0 ? $"⚠{ts.Errors}错 " : "")}{ts.TotalMs / Math.Max(1, ts.Count)}ms avg");
            }
        }
        if (s.ModelUsage.Count > 0)
            sb.AppendLine($"\n模型路由: {string.Join(" ", s.ModelUsage.Select(kv => $"{kv.Key}={kv.Value}"))}");

        return sb.ToString();
    }
}
