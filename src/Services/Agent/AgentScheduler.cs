/*
 * Keeps a process-wide list of agent tasks, each pairing a session id with a prompt, and hands due
 * tasks to the executor delegate given to Initialize. Initialize loads the saved list from a JSON
 * file and registers a one-minute background tick. Each tick copies the enabled tasks whose
 * NextRunAt has passed, refreshes the knowledge-base growth counter, and starts each due task on
 * the thread pool unless a run with the same name is still active. After each run the task's
 * counters and next time are updated and the whole list is rewritten to disk. Tasks are timed by a
 * positive interval or a cron-like string, and may be gated by a condition expression checked just
 * before running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>定时任务调度器 v2 — 延迟执行+退避+条件触发+持久化</summary>
public static class AgentScheduler
{
    /// <summary>
    /// The list itself is read and changed only under _lock; Tasks, Save and GetTasksJson work from
    /// copies or serialise while holding it.
    /// </summary>
    static readonly List<ScheduledAgentTask> _tasks = new();
    static readonly object _lock = new();
    static Func<string, string, System.Threading.CancellationToken, Task>? _executor;
    static bool _initialized;
    /// <summary>
    /// Only the "kb_new_items" key is used: CheckConditionalTriggers sets it and a successful run
    /// of a task whose condition mentions it sets it back to zero.
    /// </summary>
    static readonly Dictionary<string, int> _conditionCounters = new();
    /// <summary>
    /// Zero means no baseline yet, so the first successful tick only records the count.
    /// </summary>
    static int _lastKbItemCount;
    /// <summary>
    /// Holds the names of tasks with a run in flight, so a slow run is not started again by the
    /// next tick.
    /// </summary>
    static readonly HashSet<string> _runningTaskNames = new();
    static readonly TimeSpan TaskRunTimeout = TimeSpan.FromMinutes(30);
    const int MaxConsecutiveFailures = 3;

    static string StorePath => DataDirConfig.GetPath("agent_scheduled_tasks.json");
    /// <summary>
    /// Returns a new list, so callers can enumerate without the lock, but the task objects in it
    /// are the same ones the scheduler updates.
    /// </summary>
    public static IReadOnlyList<ScheduledAgentTask> Tasks { get { lock (_lock) return _tasks.ToList(); } }
    public static event Action<string, string, bool>? OnTaskCompleted;

    public static void Initialize(Func<string, string, System.Threading.CancellationToken, Task> executor)
    {
        // A repeated call only swaps the executor; it neither reloads the file nor registers a
        // second tick.
        if (_initialized) { _executor = executor; return; }
        _initialized = true;
        _executor = executor;
        Load();
        BackgroundScheduler.Register("agent.schedule", TimeSpan.FromMinutes(1), () =>
        {
            var now = DateTime.Now;
            List<ScheduledAgentTask> due;
            // The due set is taken under the lock and then run outside it, so executors never hold
            // _lock.
            lock (_lock) due = _tasks.Where(i => i.Enabled && i.NextRunAt <= now).ToList();
            // Runs before any due task starts, so conditions see the growth measured on this tick.
            CheckConditionalTriggers();
            foreach (var task in due)
            {
                // 同名任务单飞行：未结束前不重复调度同一任务
                lock (_lock) { if (!_runningTaskNames.Add(task.Name)) continue; }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(task.ConditionExpression) && !EvaluateCondition(task.ConditionExpression))
                        {
                            // A false condition pushes the task 5 minutes past the tick time
                            // without touching RunCount or FailCount and without saving; the
                            // finally block still frees the name.
                            task.NextRunAt = now.AddMinutes(5);
                            return;
                        }
                        if (_executor != null)
                        {
                            SessionContext.MarkUnattended(task.SessionId); // 标记为无人值守
                            using var cts = new System.Threading.CancellationTokenSource(TaskRunTimeout);
                            // The token cancels after 30 minutes; if the executor ignores it,
                            // WaitAsync throws 30 seconds later and the catch block counts a
                            // failure.
                            await _executor(task.SessionId, task.Prompt, cts.Token).WaitAsync(TaskRunTimeout + TimeSpan.FromSeconds(30));
                        }
                        task.LastRunAt = DateTime.Now;
                        task.RunCount++;
                        task.FailCount = 0;
                        task.LastResult = $"✅ 成功执行 (#{task.RunCount})";
                        ResetConditionCounters(task.ConditionExpression);

                        OnTaskCompleted?.Invoke(task.Name, $"定时任务「{task.Name}」执行成功（第 {task.RunCount} 次）", true);

                        // A positive interval takes priority over a cron string; a task with
                        // neither runs once and is then disabled.
                        if (task.Interval > TimeSpan.Zero) { task.NextRunAt = DateTime.Now + task.Interval; }
                        else if (!string.IsNullOrWhiteSpace(task.CronExpression)) { task.NextRunAt = NextCron(task.CronExpression, DateTime.Now); }
                        else { task.Enabled = false; }
                        Save();
                    }
                    catch (Exception ex)
                    {
                        task.FailCount++;
                        task.LastRunAt = DateTime.Now;
                        task.LastResult = "❌ " + ex.Message;
                        if (task.LastResult.Length > 200) task.LastResult = task.LastResult[..200];
                        // FailCount is reset to zero on every success, so only three failures in a
                        // row disable the task.
                        if (task.FailCount >= MaxConsecutiveFailures)
                        {
                            task.Enabled = false;
                            task.LastResult = $"❌ 连续失败 {task.FailCount} 次，已自动停用: {ex.Message}";
                            if (task.LastResult.Length > 200) task.LastResult = task.LastResult[..200];
                        }
                        else
                        {
                            // For example, the first failure retries after 2 minutes and the
                            // second after 4.
                            task.NextRunAt = DateTime.Now + BackoffFor(task.FailCount);
                        }

                        OnTaskCompleted?.Invoke(task.Name, "定时任务「" + task.Name + "」执行失败: " + ex.Message, false);
                        Save();
                    }
                    finally
                    {
                        // Runs on success, failure and the condition-false return alike, so the
                        // name never stays blocked.
                        lock (_lock) { _runningTaskNames.Remove(task.Name); }
                    }
                });
            }
        }, "Agent 定时任务调度");
    }

    /// <summary>
    /// A task with the same name is dropped and replaced, so its counters start again from zero.
    /// NextRunAt comes from the interval when positive, otherwise from NextCron.
    /// </summary>
    public static ScheduledAgentTask Add(string name, string prompt, string sessionId, TimeSpan interval, string? cronExpression = null, bool enabled = true)
    {
        lock (_lock)
        {
            var existing = _tasks.FirstOrDefault(t => t.Name == name);
            if (existing != null) _tasks.Remove(existing);
            var now = DateTime.Now;
            var task = new ScheduledAgentTask
            {
                Name = name, Prompt = prompt, SessionId = sessionId,
                Interval = interval, CronExpression = cronExpression ?? "",
                NextRunAt = interval > TimeSpan.Zero ? now + interval : NextCron(cronExpression ?? "", now),
                CreatedAt = now, Enabled = enabled
            };
            _tasks.Add(task);
            // DateTime.MaxValue is NextCron's marker for an empty or unparseable trigger.
            if (task.NextRunAt == DateTime.MaxValue)
            {
                // 解析失败：标记为未启用，避免后台立刻停用造成混淆
                task.Enabled = false;
                task.LastResult = string.IsNullOrWhiteSpace(cronExpression)
                    ? "⚠️ 未提供 interval/cron，任务未启用"
                    : "⚠️ 无法解析触发时间: " + cronExpression + "，任务未启用";
            }
            Save();
            return task;
        }
    }

    public static bool Remove(string name)
    {
        // Writes the file only when at least one task was removed.
        lock (_lock) { var n = _tasks.RemoveAll(t => t.Name == name) > 0; if (n) Save(); return n; }
    }

    public static ScheduledAgentTask? Get(string name) { lock (_lock) return _tasks.FirstOrDefault(t => t.Name == name); }

    static void Load()
    {
        // A missing file leaves the list as it is; any read or parse error is swallowed, and a
        // successful load replaces the whole list.
        try { if (!File.Exists(StorePath)) return; var list = JsonSerializer.Deserialize<List<ScheduledAgentTask>>(File.ReadAllText(StorePath)); if (list != null) lock (_lock) { _tasks.Clear(); _tasks.AddRange(list); } }
        catch (Exception) { }
    }

    static void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(StorePath);
            if (dir != null) Directory.CreateDirectory(dir);
            List<ScheduledAgentTask> snapshot;
            lock (_lock) { snapshot = _tasks.ToList(); }
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
            // Writing to a side file and then moving it over the store keeps the previous file
            // whole if the write fails part way.
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch (Exception) { }
    }

    static void ResetConditionCounters(string? condition)
    {
        if (string.IsNullOrWhiteSpace(condition)) return;
        lock (_lock)
        {
            // Only the knowledge-base counter is reset; other condition forms keep no counter.
            if (condition.Contains("kb_new_items", StringComparison.OrdinalIgnoreCase))
                _conditionCounters["kb_new_items"] = 0;
        }
    }

    /// <summary>失败退避：MIN(2^failCount × 1min, 60min)</summary>
    static TimeSpan BackoffFor(int failCount)
    {
        // 2^n 分钟，封顶 60 分钟
        var minutes = Math.Pow(2, Math.Min(failCount, 6));
        // The exponent is capped at 6 (64 minutes) and the result at 60: failCount 1 gives 2
        // minutes, 5 gives 32, and 6 or more gives 60.
        return TimeSpan.FromMinutes(Math.Min(60, minutes));
    }

    static DateTime NextCron(string cron, DateTime from)
    {
        // MaxValue signals "no next run" to Add, GetSummary and GetTasksJson.
        if (string.IsNullOrWhiteSpace(cron)) return DateTime.MaxValue;
        var parts = cron.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // 标准 5 字段 cron（* * * * *）→ CronExpression 计算
        if (parts.Length == 5)
            return CronExpression.Next(cron, from);

        // 兼容：简化写法 "分 时"（2 字段）
        if (parts.Length == 2 && !parts[0].Equals("every", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (int.TryParse(parts[0], out var m) && int.TryParse(parts[1], out var h))
                {
                    // For "30 8" at 09:00 the candidate is 08:30 today, which has passed, so 08:30
                    // tomorrow is returned. An hour such as 25 makes the constructor throw, which
                    // the catch turns into MaxValue.
                    var n = new DateTime(from.Year, from.Month, from.Day, h, m, 0);
                    return n <= from ? n.AddDays(1) : n;
                }
            }
            catch { }
            return DateTime.MaxValue;
        }

        // 兼容：every N unit 过渡写法
        if (parts.Length >= 2 && parts[0].Equals("every", StringComparison.OrdinalIgnoreCase))
        {
            // For "every 15min" the digits give n = 15 and the unit "min", so the result is 15
            // minutes later; "every hour" has no digits, keeps n = 1, and adds one hour. An
            // unknown unit falls back to one hour.
            var numStr = new string(parts[1].TakeWhile(char.IsDigit).ToArray());
            int n = 1; if (!string.IsNullOrEmpty(numStr)) int.TryParse(numStr, out n);
            var unit = (numStr.Length > 0 ? parts[1].Replace(numStr, "") : parts[1]).ToLower();
            return unit switch
            {
                "min" or "m" => from.AddMinutes(n),
                "h" or "hour" => from.AddHours(n),
                "d" or "day" => from.AddDays(n),
                _ => from.AddHours(1)
            };
        }

        // Any other field count, such as 1, 3 or 4 fields, is treated as unparseable.
        return DateTime.MaxValue;
    }

    public static string GetSummary()
    {
        lock (_lock)
        {
            if (_tasks.Count == 0) return "当前没有定时任务。";
            var sb = new List<string> { $"## 定时任务 ({_tasks.Count})" };
            foreach (var t in _tasks)
            {
                var next = t.NextRunAt == DateTime.MaxValue ? "—" : t.NextRunAt.ToString("MM-dd HH:mm");
                var last = t.LastRunAt is { } lr ? lr.ToString("MM-dd HH:mm") : "—";
                // A paused task shows ⏸️; an enabled task whose last result begins with ❌ shows
                // ⚠️, otherwise ✅.
                var state = !t.Enabled ? "⏸️" : (t.LastResult?.StartsWith("❌") ?? false ? "⚠️" : "✅");
                sb.Add($"- {state} **{t.Name}** → 下次: {next} | 上次: {last} (执行 {t.RunCount} 次, 失败 {t.FailCount} 次)\n  {Truncate(t.Prompt, 80)}");
            }
            return string.Join("\n", sb);
        }
    }

    static string Truncate(string s, int max) => s.Length > max ? s[..max] + "..." : s;

    // ═══ v2: 条件触发 ═══

    public static ScheduledAgentTask AddConditional(string name, string prompt, string sessionId, string conditionExpression, TimeSpan checkInterval)
    {
        // Add has already saved before the condition is set, so a second save is needed to persist
        // it.
        var task = Add(name, prompt, sessionId, checkInterval);
        task.ConditionExpression = conditionExpression;
        Save();
        return task;
    }

    static void CheckConditionalTriggers()
    {
        try
        {
            var items = KnowledgeBaseService.Instance.GetStats().Item1;
            // Growth is recorded only when it exceeds 2 items: going from 10 to 14 sets the
            // counter to 4, while 10 to 12 leaves the previous value in place.
            if (_lastKbItemCount > 0 && items > _lastKbItemCount + 2)
            {
                lock (_lock) { _conditionCounters["kb_new_items"] = items - _lastKbItemCount; }
            }
            _lastKbItemCount = items;
        }
        catch { }
    }

    static bool EvaluateCondition(string condition)
    {
        if (string.IsNullOrWhiteSpace(condition)) return true;
        if (condition.Equals("always", StringComparison.OrdinalIgnoreCase)) return true;
        if (condition.Equals("working_hours", StringComparison.OrdinalIgnoreCase))
        {
            var h = DateTime.Now.Hour;
            // True from 09:00 up to but not including 18:00 local time.
            return h >= 9 && h < 18;
        }
        // Operators outside the five listed, such as "!=" or "=", evaluate to false. An
        // unrecognised condition also returns false, so the task keeps being deferred by 5
        // minutes.
        var m = Regex.Match(condition, @"kb_new_items\s*([><=!]+)\s*(\d+)", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var op = m.Groups[1].Value;
            var val = int.Parse(m.Groups[2].Value);
            var count = 0;
            lock (_lock) { count = _conditionCounters.GetValueOrDefault("kb_new_items"); }
            return op switch { ">=" => count >= val, ">" => count > val, "<=" => count <= val, "<" => count < val, "==" => count == val, _ => false };
        }
        return false;
    }

    public static string GetTasksJson()
    {
        lock (_lock)
            return JsonSerializer.Serialize(_tasks.Select(t => new
            {
                name = t.Name,
                enabled = t.Enabled,
                nextRunAt = t.NextRunAt == DateTime.MaxValue ? (DateTime?)null : t.NextRunAt,
                lastRunAt = t.LastRunAt,
                runCount = t.RunCount,
                failCount = t.FailCount,
                lastResult = t.LastResult,
                interval = t.Interval > TimeSpan.Zero ? t.Interval.TotalHours.ToString("F1") + "h" : "",
                cron = t.CronExpression,
                prompt = Truncate(t.Prompt, 100)
            }).ToList());
    }
}
