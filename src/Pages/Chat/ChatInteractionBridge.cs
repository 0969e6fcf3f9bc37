/*
 * Connects the agent's interaction requests to the chat page's JavaScript and to modal WPF review
 * windows. Each request method sets CurrentState, stores a TaskCompletionSource in a field, sends
 * a script through the injected delegate and awaits that source. HandleQuestionResponse,
 * HandleReviewAction, SetReviewPageResult and the window callbacks complete these sources from
 * outside. Each kind of request keeps one pending source in its field, and the finally blocks
 * clear that field and return the state to Idle.
 */
using System.Text.Json;
using System.IO;
using System.Windows;

using AcademicPaperAssistant.Pages.Review;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Interaction;

namespace AcademicPaperAssistant.Pages.Chat;

/// <summary>
/// Chat + 交互编排桥接：提问、审核、批量审核、用户回应回传。
/// 通过回调注入 JS 执行方式。
/// </summary>
public class ChatInteractionBridge : IInteractionHandler
{
    private readonly Func<string, Task> _invokeJsAsync;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    private TaskCompletionSource<QuestionResult>? _questionTcs;
    private TaskCompletionSource<ReviewPageResult>? _reviewTcs;
    private TaskCompletionSource<string>? _reviewActionTcs;
    private TaskCompletionSource<BatchReviewPageResult>? _batchReviewTcs;
    private string? _currentReviewId;
    /// <summary>
    /// Static, so review ids keep rising across every bridge instance, giving "review_1",
    /// "review_2" and so on.
    /// </summary>
    private static int _reviewSeq;

    public InteractionState CurrentState { get; private set; } = InteractionState.Idle;
    public bool IsBusy => CurrentState != InteractionState.Idle;

    /// <summary>
    /// Falls back to an empty string when the tool service has no current session.
    /// </summary>
    private static string CurrentSessionId => ChatAgentToolService.CurrentSessionId ?? "";

    public ChatInteractionBridge(Func<string, Task> invokeJsAsync, System.Windows.Threading.Dispatcher dispatcher)
    {
        _invokeJsAsync = invokeJsAsync;
        _dispatcher = dispatcher;
    }

    #region IInteractionHandler

    /// <summary>
    /// Sends the question as JSON with the enum type lowercased and null options sent as an empty
    /// array. It then waits until HandleQuestionResponse completes the stored source.
    /// </summary>
    public async Task<QuestionResult> AskQuestionAsync(QuestionRequest request)
    {
        CurrentState = InteractionState.WaitingForAnswer;
        _questionTcs = new TaskCompletionSource<QuestionResult>();
        try
        {
            var payload = new
            {
                session_id = CurrentSessionId,
                question = request.Question,
                type = request.Type.ToString().ToLower(),
                options = request.Options ?? Array.Empty<string>(),
                default_option = request.DefaultOption,
                allow_custom = request.AllowCustom,
                multi_select = request.MultiSelect,
                placeholder = request.Placeholder,
                tool_name = request.ToolName,
                tool_input_preview = request.ToolInputPreview
            };
            var jsonMsg = JsonSerializer.Serialize(payload);
            // If this script call throws, the finally block still clears the pending source and
            // resets the state.
            await _invokeJsAsync($"showAgentQuestion({jsonMsg});");
            return await _questionTcs.Task;
        }
        finally
        {
            _questionTcs = null;
            CurrentState = InteractionState.Idle;
        }
    }

    public async Task<ReviewPageResult> OpenReviewPageAsync(ReviewPageRequest request)
    {
        CurrentState = InteractionState.WaitingForReview;
        _reviewTcs = new TaskCompletionSource<ReviewPageResult>();

        // Plan previews are shown only inside the chat page, with no window. The wait ends when
        // SetReviewPageResult is called.
        if (request.PageType == ReviewPageType.MarkdownPreview)
        {
            try
            {
                var jsonMsg = BuildPlanReviewJson(request.FilePath);
                await _invokeJsAsync($"showPlanReview({jsonMsg});");
                return await _reviewTcs.Task;
            }
            finally
            {
                _reviewTcs = null;
                CurrentState = InteractionState.Idle;
            }
        }

        // Other page types first show a card tagged with this id. They then wait for the user's
        // action on that card before any window opens.
        var reviewId = $"review_{++_reviewSeq}";
        _currentReviewId = reviewId;
        try
        {
            var jsonMsg = BuildReviewCardJson(reviewId, request);
            await _invokeJsAsync($"showReviewRequest({jsonMsg});");

            // Created only after the card script has been awaited, so HandleReviewAction before
            // this point finds no source and drops the action.
            _reviewActionTcs = new TaskCompletionSource<string>();
            var action = await _reviewActionTcs.Task;
            // Any action other than "skip" goes on to open the review window.
            if (action == "skip")
            {
                await _invokeJsAsync($"updateReviewCard({JsonSerializer.Serialize(new { id = reviewId, confirmed = false, summary = "用户跳过审核" })})");
                var skipped = new ReviewPageResult { Confirmed = false };
                _reviewTcs.TrySetResult(skipped);
                return skipped;
            }

            ReviewPageResult windowResult = new() { Confirmed = false };
            // Creates and shows the window modally on the UI thread. ShowDialog blocks until it
            // closes, so the result is read afterwards.
            await _dispatcher.InvokeAsync(() =>
            {
                Window? win = request.PageType switch
                {
                    ReviewPageType.Drawio => OpenDrawioReview(request),
                    ReviewPageType.FormatTemplate => OpenFormatTemplateReview(request),
                    ReviewPageType.DocumentStructure => OpenDocumentStructureReview(request),
                    _ => null
                };
                // Page types without a window leave windowResult unconfirmed.
                if (win == null) return;
                // Closing without a callback result completes the source as unconfirmed. If a
                // window callback already set a result, this TrySetResult has no effect.
                win.Closed += (_, _) =>
                {
                    _reviewTcs?.TrySetResult(new ReviewPageResult { Confirmed = false });
                };
                win.ShowDialog();
                if (_reviewTcs is { Task.IsCompleted: true })
                    windowResult = _reviewTcs.Task.Result;
            });

            var resultText = BuildResultSummary(request.PageType, windowResult);
            // The card offers detail only when the review was confirmed and produced an output
            // path.
            bool isSuccess = windowResult.Confirmed && !string.IsNullOrEmpty(windowResult.OutputPath);
            await _invokeJsAsync($"updateReviewCard({JsonSerializer.Serialize(new
            {
                id = reviewId,
                confirmed = windowResult.Confirmed,
                summary = resultText,
                hasDetail = isSuccess
            })})");
            // Has no effect when a window callback or the Closed handler already completed the
            // source.
            _reviewTcs.TrySetResult(windowResult);
            return windowResult;
        }
        catch (TimeoutException)
        {
            var timeoutResult = new ReviewPageResult { Confirmed = false };
            _reviewTcs.TrySetResult(timeoutResult);
            // Errors from this card update are ignored, so the timeout result is still returned.
            try { await _invokeJsAsync($"updateReviewCard({JsonSerializer.Serialize(new { id = reviewId, confirmed = false, summary = "审核超时" })});"); } catch { }
            return timeoutResult;
        }
        finally
        {
            // Clears every pending source and the current id, so late JS actions or window
            // callbacks find nothing to complete.
            _reviewActionTcs = null;
            _reviewTcs = null;
            _currentReviewId = null;
            CurrentState = InteractionState.Idle;
        }
    }

    /// <summary>
    /// Does not change CurrentState. The window is modal inside InvokeAsync, so by the time the
    /// source is awaited it has already been completed by the callback or the Closed fallback.
    /// </summary>
    public async Task<BatchReviewPageResult> OpenBatchReviewPageAsync(List<PendingDiagramEntry> entries)
    {
        _batchReviewTcs = new TaskCompletionSource<BatchReviewPageResult>();
        await _dispatcher.InvokeAsync(() =>
        {
            var batchWindow = new BatchDiagramReviewWindow(entries, result =>
            {
                _batchReviewTcs?.TrySetResult(result);
            });
            batchWindow.Closed += (_, _) =>
            {
                // A close without a result yields one unconfirmed result per entry, keeping the
                // list the same length as the input.
                _batchReviewTcs?.TrySetResult(new BatchReviewPageResult
                {
                    IndividualResults = entries.Select(_ => new ReviewPageResult { Confirmed = false }).ToList()
                });
            };
            batchWindow.ShowDialog();
        });
        try
        {
            return await _batchReviewTcs.Task;
        }
        finally
        {
            _batchReviewTcs = null;
        }
    }

    #endregion

    public void HandleReviewAction(string reviewId, string action)
    {
        // Ignores actions for a card that is no longer current and actions that arrive when no
        // card is waiting.
        if (reviewId != _currentReviewId || _reviewActionTcs == null) return;
        _reviewActionTcs.TrySetResult(action);
    }

    /// <summary>
    /// 处理用户在 JS 提问卡片中的回应。
    /// </summary>
    public void HandleQuestionResponse(string json)
    {
        // A response with no pending question is dropped.
        if (_questionTcs == null) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            string? selected = null;
            // Accepts snake_case or camelCase keys, and the snake_case key wins when both are
            // present.
            if (root.TryGetProperty("selected_option", out var so))
                selected = so.GetString();
            else if (root.TryGetProperty("selectedOption", out var soAlt))
                selected = soAlt.GetString();

            string? custom = null;
            if (root.TryGetProperty("custom_answer", out var ca))
                custom = ca.GetString();
            else if (root.TryGetProperty("customAnswer", out var caAlt))
                custom = caAlt.GetString();

            var result = new QuestionResult
            {
                Confirmed = root.TryGetProperty("confirmed", out var confirmed) && confirmed.GetBoolean(),
                SelectedOption = selected,
                CustomAnswer = custom
            };

            // A multi-select array replaces the single selection. For example ["A", null, "C"]
            // becomes "A, C", because null items are skipped.
            if (root.TryGetProperty("selected_options", out var so2) && so2.ValueKind == JsonValueKind.Array)
            {
                var opts = new List<string>();
                foreach (var item in so2.EnumerateArray()) { var s = item.GetString(); if (s != null) opts.Add(s); }
                result.SelectedOption = string.Join(", ", opts);
            }

            _questionTcs.TrySetResult(result);
        }
        catch
        {
            // Malformed JSON or wrongly typed values still end the wait, with an unconfirmed
            // result.
            _questionTcs.TrySetResult(new QuestionResult { Confirmed = false });
        }
    }

    public void SetReviewPageResult(ReviewPageResult result)
    {
        // The first result wins, because later TrySetResult calls on the same source are ignored.
        _reviewTcs?.TrySetResult(result);
    }

    #region Review card JSON

    private static string BuildReviewCardJson(string reviewId, ReviewPageRequest request)
    {
        var sessionId = CurrentSessionId;
        // Picks the card title, description and detail hint by page type. Drawio uses the
        // request's own title and its context text when there is one.
        var (title, description, extra) = request.PageType switch
        {
            ReviewPageType.MarkdownPreview => ("执行计划审核",
                "Agent 已生成执行计划，请审核后确认是否执行。",
                "包含步骤分解、风险评估和涉及文件"),
            ReviewPageType.FormatTemplate => ("格式模板审核",
                "Agent 已检测文档格式规则，请确认后应用到文档。",
                null),
            ReviewPageType.DocumentStructure => ("文档结构审核",
                "Agent 已分析文档段落结构，请确认各级标题和正文格式目标。",
                null),
            ReviewPageType.Drawio => (request.Title,
                request.Context?.ToString() ?? "Agent 已生成图表，请在编辑器中查看和修改。",
                "支持 PNG/SVG 导出"),
            _ => (request.Title, "请审核确认", null)
        };
        return JsonSerializer.Serialize(new
        {
            session_id = sessionId,
            id = reviewId,
            reviewType = request.PageType.ToString(),
            title = title,
            summary = description ?? "",
            detailHint = extra,
            acceptLabel = request.AcceptLabel ?? "开始审核"
        });
    }

    /// <summary>
    /// The argument is read as a file path when that file exists, and otherwise as the plan's
    /// markdown text itself.
    /// </summary>
    private static string BuildPlanReviewJson(string filePath)
    {
        AcademicPaperAssistant.Models.PlanDocument? plan = null;
        var md = "";
        if (File.Exists(filePath))
        {
            md = File.ReadAllText(filePath);
            // Parse errors are ignored. The plan stays null and the JSON falls back to a default
            // goal, zero counts and empty lists, but still carries the raw markdown.
            try { plan = AcademicPaperAssistant.Models.PlanDocument.FromMarkdown(md, ""); } catch { }
        }
        else if (!string.IsNullOrEmpty(filePath))
        {
            md = filePath;
            try { plan = AcademicPaperAssistant.Models.PlanDocument.FromMarkdown(md, ""); } catch { }
        }

        var steps = plan?.Steps.Select(s => (object)new
        {
            title = s.Title,
            description = s.Description?.Length > 100 ? s.Description.Substring(0, 100) + "..." : s.Description,
            estimatedIterations = s.EstimatedIterations, toolsNeeded = s.ToolsNeeded
        }).ToArray() ?? Array.Empty<object>();
        var risks = plan?.Risks.Select(r => (object)new { description = r.Description, probability = r.Probability, mitigation = r.Mitigation }).ToArray() ?? Array.Empty<object>();
        var filesInvolved = plan?.FilesInvolved ?? new List<string>();

        return JsonSerializer.Serialize(new
        {
            session_id = CurrentSessionId,
            goal = plan?.Goal ?? "实施计划",
            stepCount = plan?.Steps.Count ?? 0,
            totalIterations = plan?.EstimatedTotalIterations ?? 0,
            steps = steps, risks = risks, files = filesInvolved, fullMarkdown = md
        });
    }

    private static string BuildResultSummary(ReviewPageType pageType, ReviewPageResult result)
    {
        // Any unconfirmed result gives the cancellation summary, whatever the page type.
        if (!result.Confirmed) return "用户取消审核";
        return pageType switch
        {
            ReviewPageType.MarkdownPreview => "计划已确认，开始执行",
            ReviewPageType.FormatTemplate => "格式模板已确认并应用",
            ReviewPageType.DocumentStructure => "文档结构已确认",
            ReviewPageType.Drawio => "图表已确认" + (result.Format != null ? $"（{result.Format}）" : ""),
            _ => "审核已完成"
        };
    }

    #endregion

    #region 窗口打开

    private Window OpenDrawioReview(ReviewPageRequest request)
    {
        // FilePath may hold either a path to a diagram file or the diagram XML itself.
        string drawioXml = File.Exists(request.FilePath) ? File.ReadAllText(request.FilePath) : request.FilePath;
        return MediaPreviewPage.ShowDrawioReview(drawioXml, result => SetReviewPageResult(result), request.Title, null, request.FilePath, request.Context?.ToString());
    }

    private Window OpenFormatTemplateReview(ReviewPageRequest request)
    {
        return new FormatTemplateReviewWindow(request.FilePath, result =>
        {
            SetReviewPageResult(result);
            _reviewTcs?.TrySetResult(result);
        });
    }

    private Window OpenMarkdownPlanReview(ReviewPageRequest request)
    {
        return new PlanReviewWindow(request.FilePath, result =>
        {
            SetReviewPageResult(result);
            _reviewTcs?.TrySetResult(result);
        });
    }

    private Window OpenDocumentStructureReview(ReviewPageRequest request)
    {
        // Context that is not exactly this list type becomes an empty list, so the window opens
        // with no paragraphs.
        var paragraphs = request.Context as List<Dictionary<string, object>> ?? [];
        return new DocumentStructureReviewWindow(paragraphs, result =>
        {
            SetReviewPageResult(result);
            _reviewTcs?.TrySetResult(result);
        });
    }

    #endregion
}
