/*
 * Turns a free-form year string into a freshness score from 0.3 to 1.0 and maps a score to a
 * label. CalculateFreshness pulls a year out through TryExtractYear, rejects implausible values
 * and buckets the age. GetFreshnessLabel uses the same thresholds, so each score tier gets its own
 * label.
 */
using System;

namespace AcademicPaperAssistant.Services.Agent;

public static class FreshnessService
{
    public static int CurrentYear => DateTime.Now.Year;

    /// 合法年份上限：当前年 + 5。
    private static int MaxPlausibleYear => CurrentYear + 5;

    public static double CalculateFreshness(string year)
    {
        // Blank, unparseable or out-of-range years all get the neutral 0.5, which shares a label
        // with papers six to ten years old.
        if (string.IsNullOrWhiteSpace(year)) return 0.5;
        if (!TryExtractYear(year, out int pubYear)) return 0.5;
        if (pubYear < 1500 || pubYear > MaxPlausibleYear) return 0.5;

        // Example: a paper four years old falls in the age ≤ 5 tier and scores 0.70; a future year
        // gives a negative age and scores 1.00.
        int age = CurrentYear - pubYear;

        if (age <= 0) return 1.00;
        if (age <= 1) return 1.00;
        if (age <= 3) return 0.90;
        if (age <= 5) return 0.70;
        if (age <= 10) return 0.50;
        return 0.30;
    }

    public static string GetFreshnessLabel(double freshness)
    {
        if (freshness >= 1.00) return "最新";
        if (freshness >= 0.90) return "较新";
        if (freshness >= 0.70) return "一般";
        if (freshness >= 0.50) return "较旧";
        return "陈旧";
    }

    /// 合法年份抽取：把字符串切成数字串，取第一个落在 1900..上限 之间的值；
    /// 没有时退回第一个 1000-2999 的四位数。
    private static bool TryExtractYear(string yearStr, out int year)
    {
        year = 0;
        var digitRuns = new System.Collections.Generic.List<int>();
        int current = 0;
        bool inDigit = false;
        // Example: "No. 7 (1985)" yields the runs 7 and 1985, and the first pass picks 1985.
        foreach (char c in yearStr)
        {
            if (char.IsDigit(c))
            {
                current = current * 10 + (c - '0');
                inDigit = true;
            }
            else if (inDigit)
            {
                digitRuns.Add(current);
                current = 0;
                inDigit = false;
            }
        }
        if (inDigit) digitRuns.Add(current);

        // 第一个 19xx/20xx 形态的年份
        foreach (int v in digitRuns)
        {
            if (v >= 1900 && v <= MaxPlausibleYear)
            {
                year = v;
                return true;
            }
        }
        // 无 19xx/20xx 形态：退回第一个可信 4 位年
        foreach (int v in digitRuns)
        {
            // This pass only adds values from 1000 to 1899 or above the upper limit, and
            // CalculateFreshness still rejects anything below 1500 or above the limit.
            if (v >= 1000 && v <= 2999)
            {
                year = v;
                return true;
            }
        }
        return false;
    }
}
