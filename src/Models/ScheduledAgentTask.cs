/*
 * Serializable record of a scheduled prompt: its schedule as cron text or an interval, the next
 * and last run times, run and failure counters, a condition string and an on/off flag.
 */
namespace AcademicPaperAssistant.Models
{
    public class ScheduledAgentTask
    {
        public string Name { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string CronExpression { get; set; } = "";
        public TimeSpan Interval { get; set; }
        /// <summary>
        /// CreatedAt defaults to local time, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime NextRunAt { get; set; }
        public DateTime? LastRunAt { get; set; }
        public int RunCount { get; set; }
        public int FailCount { get; set; }
        public string? LastResult { get; set; }
        public string ConditionExpression { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }
}
