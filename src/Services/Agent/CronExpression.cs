/*
 * Computes the next firing time of a five-field cron string. Each field is parsed by TryParseField
 * into a set of allowed integers, then Next steps forward from the minute after the start time.
 * When a larger unit cannot match, whole months, days or hours are skipped; the search gives up
 * after two years. Any parse failure gives DateTime.MaxValue instead of an exception.
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 最小可用的 5 段 cron 解析器。
/// </summary>
/// <remarks>
/// 字段顺序：<c>分 时 日 月 周</c>（周 0=周日）。每个字段支持：
/// <c>*</c>、单值 <c>5</c>、列表 <c>1,3,5</c>、闭区间 <c>1-5</c>、步长 <c>*/15</c>。
/// 解析失败一律返回空集合，由调用方把脏数据当成"永不匹配"而不是抛异常。
/// </remarks>
public static class CronExpression
{
    /// <summary>
    /// 求 <paramref name="from"/> 之后（不含当前分钟）第一个匹配 <paramref name="cron"/> 的时间；
    /// 2 年内无匹配返回 <see cref="DateTime.MaxValue"/>。例如 <c>"30 7 * * *"</c> 即每天 07:30。
    /// </summary>
    public static DateTime Next(string? cron, DateTime from)
    {
        if (string.IsNullOrWhiteSpace(cron)) return DateTime.MaxValue;
        // Fields are split on the space character only, so tab-separated fields stay joined and
        // the expression is rejected.
        var parts = cron!.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5) return DateTime.MaxValue;
        if (!TryParseField(parts[0], 0, 59, out var minutes)) return DateTime.MaxValue;
        if (!TryParseField(parts[1], 0, 23, out var hours)) return DateTime.MaxValue;
        if (!TryParseField(parts[2], 1, 31, out var days)) return DateTime.MaxValue;
        if (!TryParseField(parts[3], 1, 12, out var months)) return DateTime.MaxValue;
        if (!TryParseField(parts[4], 0, 6, out var dows)) return DateTime.MaxValue;

        var dayRestricted = parts[2].Trim() != "*";
        var dowRestricted = parts[4].Trim() != "*";

        // Seconds are dropped and one minute added, so a start of 07:30:45 begins the search at
        // 07:31:00 and the current minute is never returned.
        var t = new DateTime(from.Year, from.Month, from.Day, from.Hour, from.Minute, 0).AddMinutes(1);
        var limit = from.AddYears(2);
        while (t < limit)
        {
            if (!months.Contains(t.Month))
            {
                // Jumps to midnight on the first day of the next month.
                t = new DateTime(t.Year, t.Month, 1).AddMonths(1);
                continue;
            }
            // 日/周语义与 cron 一致：同时受限时取"或"，其余取唯一约束
            var dayOk = days.Contains(t.Day);
            var dowOk = dows.Contains((int)t.DayOfWeek);
            // When both day-of-month and weekday are restricted, either one may match; e.g. '0 9 1
            // * 1' fires on the 1st and on every Monday.
            var dayMatch = dayRestricted && dowRestricted ? dayOk || dowOk
                         : dayRestricted ? dayOk
                         : dowRestricted ? dowOk : true;
            if (!dayMatch)
            {
                t = t.Date.AddDays(1);
                continue;
            }
            if (!hours.Contains(t.Hour))
            {
                // Moves to the start of the next hour; after hour 23 this rolls over to midnight
                // of the next day.
                t = t.Date.AddHours(t.Hour + 1);
                continue;
            }
            if (!minutes.Contains(t.Minute))
            {
                t = t.AddMinutes(1);
                continue;
            }
            return t;
        }
        return DateTime.MaxValue;
    }

    /// <summary>
    /// 把单个字段解析为允许值集合；任一片段非法则返回 false（集合内容无定义）。
    /// </summary>
    public static bool TryParseField(string field, int min, int max, out HashSet<int> allowed)
    {
        // Parts are split on commas and each adds its values to the set; a /step on a part applies
        // only to that part's range.
        allowed = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(field)) return false;
        foreach (var raw in field.Split(','))
        {
            var piece = raw.Trim();
            if (piece.Length == 0) return false;
            var step = 1;
            var slash = piece.IndexOf('/');
            if (slash >= 0)
            {
                if (!int.TryParse(piece[(slash + 1)..], out step) || step <= 0) return false;
                piece = piece[..slash];
            }
            int lo, hi;
            if (piece == "*")
            {
                lo = min;
                hi = max;
            }
            else if (piece.Contains('-'))
            {
                var ends = piece.Split('-');
                // A piece with a leading minus splits into an empty first end that fails to parse,
                // so negative numbers are rejected here.
                if (ends.Length != 2 || !int.TryParse(ends[0], out lo) || !int.TryParse(ends[1], out hi)) return false;
            }
            else
            {
                if (!int.TryParse(piece, out lo)) return false;
                hi = lo;
            }
            // Ranges are clamped to the field's bounds, e.g. '50-70' on minutes becomes 50-59; a
            // single value beyond the range ends with lo > hi and fails.
            lo = Math.Max(lo, min);
            hi = Math.Min(hi, max);
            if (lo > hi) return false;
            for (var v = lo; v <= hi; v += step) allowed.Add(v);
        }
        return allowed.Count > 0;
    }

}
