/*
 * Plain request and result shapes passed between the interaction service and its UI handlers. Two
 * derived properties collapse a result into one answer or one overall verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent.Interaction;

public class QuestionRequest
{
    public string Question { get; set; } = "";
    public QuestionType Type { get; set; } = QuestionType.TextInput;
    public string[]? Options { get; set; }
    public string? DefaultOption { get; set; }
    public bool MultiSelect { get; set; }
    public bool AllowCustom { get; set; } = true;
    public string? Placeholder { get; set; }
    public string? ToolName { get; set; }
    public string? ToolInputPreview { get; set; }
}

public class QuestionResult
{
    public bool Confirmed { get; set; }
    public string? SelectedOption { get; set; }
    public string? CustomAnswer { get; set; }
    public bool IsCustom => !string.IsNullOrEmpty(CustomAnswer);
    /// <summary>
    /// The answer is chosen in this order: a non-empty custom answer, then the selected option,
    /// then a confirm or cancel word based on Confirmed. For example, Confirmed=false with no
    /// option and no custom text gives "取消".
    /// </summary>
    public string FinalAnswer => IsCustom ? CustomAnswer! : (SelectedOption ?? (Confirmed ? "确认" : "取消"));
}

public class ReviewPageRequest
{
    public ReviewPageType PageType { get; set; }
    public string FilePath { get; set; } = "";
    public object? Context { get; set; }
    public string Title { get; set; } = "审核确认";
    public string AcceptLabel { get; set; } = "确认";
}

public class ReviewPageResult
{
    public bool Confirmed { get; set; }
    public string? OutputPath { get; set; }
    public string? Format { get; set; }
    public string? ModifiedFilePath { get; set; }
    public object? Data { get; set; }
}

public class PendingDiagramEntry
{
    public string FilePath { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class BatchReviewPageResult
{
    public List<ReviewPageResult> IndividualResults { get; set; } = new();
    /// <summary>
    /// An empty list counts as not confirmed, so a batch with no entries never reports
    /// AllConfirmed.
    /// </summary>
    public bool AllConfirmed => IndividualResults.Count > 0 && IndividualResults.All(r => r.Confirmed);
}
