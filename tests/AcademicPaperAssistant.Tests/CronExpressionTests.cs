/*
 * Checks CronExpression.Next with five-field expressions: it returns the first matching minute
 * from the start time on, and a malformed expression gives DateTime.MaxValue.
 */
using AcademicPaperAssistant.Services.Agent;
using Xunit;

namespace AcademicPaperAssistant.Tests;

public class CronExpressionTests
{
    [Fact]
    public void Next_FiresAtTheDueMinuteAndNotBefore()
    {
        var from = new DateTime(2026, 3, 2, 7, 29, 45);
        Assert.Equal(new DateTime(2026, 3, 2, 7, 30, 0), CronExpression.Next("30 7 * * *", from));
        // One minute later the start is 07:30:45, which is past the due minute, so the next firing
        // is the following day.
        Assert.Equal(new DateTime(2026, 3, 3, 7, 30, 0), CronExpression.Next("30 7 * * *", from.AddMinutes(1)));
    }

    [Fact]
    public void Next_MalformedExpressionNeverFires()
    {
        Assert.Equal(DateTime.MaxValue, CronExpression.Next("61 * * * *", DateTime.Now));
        Assert.Equal(DateTime.MaxValue, CronExpression.Next("* * *", DateTime.Now));
    }
}
