using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 一次质量评估的结果：结论、分数和理由。
    /// </summary>
    public readonly record struct QualityResult(QualityVerdict Verdict, float Score, string Reason);
}
