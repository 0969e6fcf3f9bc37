/*
 * Runs registered periodic actions from one thread-pool timer that first fires 30 seconds after
 * Start and then every minute. Each task's last run time is saved in a JSON file under the data
 * root, so a restart does not rerun tasks that are not yet due. Register seeds LastRunAt from a
 * replaced task, from the loaded file, or from a computed start point. Each heartbeat picks the
 * due tasks under the lock, runs them outside it, then rewrites the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace AcademicPaperAssistant.Services.Infrastructure
{
    /// <summary>
    /// 进程内后台任务调度器（续做 40）：集中管理周期性后台工作，零第三方依赖。
    ///
    /// 设计动机：此前孤立且不受控的自定义后台线程太多（论文库升级循环/向量队列 drain/
    /// 写作能力沉淀扫描+ROI 扫描双线程/知识库高保真线程），每个都只靠 catch {} 吞异常自运行。
    /// 统一到单一心跳计时器后：
    /// 1) 任务注册即可见（可枚举、可列出状态）；
    /// 2) 单任务异常由本调度器统一捕获，不影响其余任务；
    /// 3) 调度策略（最小/最大间隔、首次延时）集中可调；
    /// 4) 生命周期（Start/Stop）统一，方便测试。
    ///
    /// 线程模型：单一心跳 System.Threading.Timer（线程池回调）。任务的 Action 必须在
    /// 其后台使用线程清单登记（CONTRIBUTING §6.2 规则 F）后调用，可在回调线程或线程池内执行。
    /// </summary>
    public static class BackgroundScheduler
    {
        /// <summary>已注册的任务（按注册顺序）。</summary>
        private static readonly List<ScheduledTask> _tasks = [];
        /// <summary>
        /// Guards _tasks and _persistedLastRun; no task action is ever run while it is held.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>持久化路径（进程重启后保留各任务 LastRunAt，避免启动即拉起未到期任务）。</summary>
        private static string PersistPath => DataDirConfig.GetPath("scheduler_state.json");

        /// <summary>心跳计时器。</summary>
        private static Timer? _heartbeat;

        /// <summary>是否已启动心跳。</summary>
        private static bool _running;

        /// <summary>心跳抖动保护（上一次 tick 未完成则跳过）。0=空闲，1=执行中。</summary>
        private static int _tickBusy;

        /// <summary>启动心跳调度。首个心跳延迟 30 秒（避开启动竞态），之后每 1 分钟检测一次。
        /// 调度对象：任何 Action 将在线程池（线程池回调或其所在线程）执行，调用方需自行
        /// 登记该线程（CONTRIBUTING §6.2 规则 F）。仅启动一次。</summary>
        public static void Start()
        {
            // Later calls return here until Stop clears the flag; a Start after Stop reloads the
            // file and creates a new timer.
            if (_running) return;
            _running = true;
            // Loading before the timer exists means the first heartbeat already sees saved times;
            // tasks registered before Start have their LastRunAt overwritten with the loaded
            // values.
            LoadPersistedState();
            _heartbeat = new Timer(_ => Tick(), null,
                dueTime: TimeSpan.FromSeconds(30),
                period: TimeSpan.FromMinutes(1));
        }

        /// <summary>停止心跳调度（不清除任务注册表）。</summary>
        public static void Stop()
        {
            _running = false;
            _heartbeat?.Dispose();
            _heartbeat = null;
            // Saves every registered task's current LastRunAt, including values Register computed
            // for tasks that have not run yet.
            PersistState();
        }

        /// <summary>获取各任务当前状态的快照集合（用于诊断面板）。</summary>
        public static IReadOnlyList<ScheduledTask> Tasks
        {
            // The list is a copy, but its entries are the same ScheduledTask objects the heartbeat
            // keeps updating.
            get { lock (_lock) return [.. _tasks]; }
        }

        /// <summary>注册（或替换同名）周期任务。若任务从未运行（LastRunAt 无持久化记录）且间隔>0，
        /// 注册后经过 firstDelay 即运行一次。</summary>
        /// <param name="name">任务名（唯一标识）。</param>
        /// <param name="interval">周期间隔。</param>
        /// <param name="action">要执行的动作（异常由调度器捕获并吞掉，不计入 RunCount）。</param>
        /// <param name="description">任务描述（用于诊断）。</param>
        /// <param name="firstDelay">首次运行延后量（默认 0 = 注册后立即判断是否满足间隔）。</param>
        /// <returns>已注册的 ScheduledTask 实例（可供调用方取消或触发）。</returns>
        public static ScheduledTask Register(string name, TimeSpan interval, Action action,
            string? description = null, TimeSpan? firstDelay = null)
        {
            lock (_lock)
            {
                var existing = _tasks.FirstOrDefault(t => t.Name == name);
                // The replaced task's LastRunAt, CreatedAt and RunCount carry over below, so
                // registering again under a name does not reset its schedule.
                if (existing != null) _tasks.Remove(existing);

                // 若上一次活跃期间曾运行过（有持久化记录），注册时继承最后运行时间，
                // 避免反复启停程序导致永远达不到间隔（尤其 03:00 清理等低频 cron 任务）。
                DateTime lastRunAt = existing?.LastRunAt ?? (_persistedLastRun.TryGetValue(name, out var p) ? p : DateTime.MinValue);
                // With no run on record, LastRunAt is set one interval back plus firstDelay, so
                // the task becomes due firstDelay from now. For example, an interval of 6 h with a
                // firstDelay of 10 min gives now − 5 h 50 min, and the first heartbeat at or after
                // now + 10 min runs it. A zero or negative interval keeps MinValue; Tick never
                // selects such a task, so only TriggerNow runs it.
                if (lastRunAt == DateTime.MinValue && interval > TimeSpan.Zero)
                    lastRunAt = DateTime.Now - interval + (firstDelay ?? TimeSpan.Zero);

                var t = new ScheduledTask
                {
                    Name = name,
                    Interval = interval,
                    Action = action,
                    Description = description,
                    LastRunAt = lastRunAt,
                    CreatedAt = existing?.CreatedAt ?? DateTime.Now,
                    RunCount = existing?.RunCount ?? 0
                };
                _tasks.Add(t);
                return t;
            }
        }

        /// <summary>注销一个已注册的任务（按名称匹配）。没找到时返回 false。
        /// 调度对象：任何线程，只改注册表锁。调用方如在等待任务完成可继续自行停止该任务。</summary>
        public static bool Unregister(string name)
        {
            // Register keeps names unique, so at most one task goes; its name drops out of the
            // file at the next PersistState.
            lock (_lock)
                return _tasks.RemoveAll(t => t.Name == name) > 0;
        }

        /// <summary>立即触发指定名称的任务（忽略上次运行时间）。
        /// 调度对象：触发后该任务的 Action 在当前线程执行，调用方自行保障线程安全。
        /// 未找到时返回 false。返回 true 仅表示动作序已开始，任务体可能为异步操作。</summary>
        public static bool TriggerNow(string name)
        {
            ScheduledTask? task;
            lock (_lock)
                task = _tasks.FirstOrDefault(t => t.Name == name);
            if (task == null) return false;
            // Runs on the caller's thread outside the lock, with the same LastRunAt stamp and
            // exception swallowing as a heartbeat run, which also pushes the next scheduled run a
            // full interval out.
            ExecuteTask(task);
            PersistState();
            return true;
        }

        // ── 内部 ──

        /// <summary>监视器心跳，每分钟被回调一次。单一任务异常被吞掉后
        /// 继续处理其余任务。_tickBusy（Interlocked）防抖：上一次 tick 未返回前不重入。</summary>
        private static void Tick()
        {
            if (!_running) return; // Stop()与心跳回调竞态时提前短路，避免白跑一次
            // Timer callbacks can overlap when tasks take longer than the one-minute period; the
            // flag makes an overlapping callback return at once instead of running due tasks
            // twice.
            if (Interlocked.CompareExchange(ref _tickBusy, 1, 0) != 0) return;
            try
            {
                var now = DateTime.Now;
                List<ScheduledTask> runnable;
                // Due means a positive interval and at least that much time since LastRunAt;
                // copying the list lets the actions run without the lock.
                lock (_lock)
                    runnable = _tasks.Where(t => t.Interval > TimeSpan.Zero && now - t.LastRunAt >= t.Interval).ToList();

                if (runnable.Count == 0) return;

                foreach (var task in runnable)
                    ExecuteTask(task);

                PersistState();
            }
            finally
            {
                // The flag is cleared on every exit path, including the early return when nothing
                // is due.
                Interlocked.Exchange(ref _tickBusy, 0);
            }
        }

        /// <summary>执行单个任务：更新 LastRunAt 后调用 Action，成功则 RunCount 加一，异常被吞掉。</summary>
        private static void ExecuteTask(ScheduledTask task)
        {
            // Stamped before the action, so a failing task still waits a full interval instead of
            // retrying on every heartbeat; RunCount counts only runs that return normally.
            task.LastRunAt = DateTime.Now;
            try
            {
                task.Action();
                task.RunCount++;
            }
            catch (Exception)
            {
            }
        }

        private static void LoadPersistedState()
        {
            try
            {
                if (!File.Exists(PersistPath)) return;
                var json = File.ReadAllText(PersistPath);
                // The file maps task name to last run time; a missing, unreadable or malformed
                // file leaves the loaded map as it was.
                var state = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(json);
                if (state == null) return;
                lock (_lock)
                {
                    foreach (var (name, lastRun) in state)
                    {
                        _persistedLastRun[name] = lastRun;
                        var task = _tasks.FirstOrDefault(t => t.Name == name);
                        if (task != null) task.LastRunAt = lastRun;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saved last run times filled by LoadPersistedState; Register reads them for tasks
        /// registered after Start.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _persistedLastRun = new();

        private static void PersistState()
        {
            try
            {
                var dir = Path.GetDirectoryName(PersistPath);
                if (dir != null) Directory.CreateDirectory(dir);
                Dictionary<string, DateTime> state;
                // Unique names mean ToDictionary meets no duplicate key; the file is rewritten
                // with only the tasks registered now, and write errors are ignored.
                lock (_lock)
                    state = _tasks.ToDictionary(t => t.Name, t => t.LastRunAt);
                File.WriteAllText(PersistPath, JsonSerializer.Serialize(state));
            }
            catch { }
        }
    }

    /// <summary>已注册后台任务的描述与运行状态。</summary>
    public class ScheduledTask
    {
        /// <summary>任务名（唯一标识，用于注销和持久化）。</summary>
        public string Name { get; set; } = "";
        /// <summary>任务描述（可选，用于诊断面板）。</summary>
        public string? Description { get; set; }
        /// <summary>周期间隔。</summary>
        public TimeSpan Interval { get; set; }
        /// <summary>实际执行动作（传入 ExecuteTask，调度器负责异常捕获/LastRunAt 更新）。</summary>
        public Action Action { get; set; } = null!;
        /// <summary>上次运行时间（初始为 MinValue，注册时继承持久化记录）。</summary>
        public DateTime LastRunAt { get; set; } = DateTime.MinValue;
        /// <summary>注册时间。</summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>累计成功执行次数（异常次数不计入）。</summary>
        public int RunCount { get; set; }
        /// <summary>下次预计运行时间（供只读诊断使用，Interval ≤ 0 为 null）。</summary>
        public DateTime? NextRunAt => Interval <= TimeSpan.Zero ? null : LastRunAt + Interval;
    }
}
