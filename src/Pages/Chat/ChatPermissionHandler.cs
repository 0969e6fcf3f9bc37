/*
 * Holds at most one pending permission prompt as a TaskCompletionSource and completes it from the
 * user's reply, which arrives as JSON. The requester sets PermissionTcs,
 * PendingPermissionRequestId and, through SetPendingRequest, the required level.
 * HandlePermissionResponse checks the reply against that id, maps it to a choice and clears the
 * state, while Reset resolves anything still pending as Deny. The class also switches a session's
 * permission level and extracts a run_python script from a request so it can be reviewed.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant.Pages.Chat;

/// <summary>
/// 权限管理服务：处理权限请求、响应和权限等级切换
/// </summary>
public class ChatPermissionHandler
{
    private TaskCompletionSource<PermissionElevationChoice>? _permissionTcs;
    private string? _pendingPermissionRequestId;
    private PermissionLevel _pendingRequiredLevel;

    private readonly ChatSessionService _chatService;
    private readonly Func<string, Task> _invokeJS;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    public ChatPermissionHandler(
        ChatSessionService chatService,
        Func<string, Task> invokeJS,
        System.Windows.Threading.Dispatcher dispatcher)
    {
        _chatService = chatService;
        _invokeJS = invokeJS;
        _dispatcher = dispatcher;
    }

    public TaskCompletionSource<PermissionElevationChoice>? PermissionTcs
    {
        get => _permissionTcs;
        set => _permissionTcs = value;
    }

    public string? PendingPermissionRequestId
    {
        get => _pendingPermissionRequestId;
        set => _pendingPermissionRequestId = value;
    }

    public void SetPendingRequest(PermissionLevel requiredLevel)
        => _pendingRequiredLevel = requiredLevel;

    /// <summary>
    /// 用户对权限提示的回应分发：allow_once / elevate_session / deny
    /// </summary>
    public void HandlePermissionResponse(string json)
    {
        // Empty input, or a reply with no prompt pending, is ignored without completing anything.
        if (string.IsNullOrEmpty(json) || _permissionTcs == null) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            string choiceStr = doc.RootElement.GetProperty("choice").GetString() ?? "";
            // requestId is optional. A missing one becomes "", which is rejected whenever a
            // pending id is set; when no id is set, any reply is accepted.
            string reqId = doc.RootElement.TryGetProperty("requestId", out var rid) ? rid.GetString() ?? "" : "";

            // 防串话：响应必须匹配当前在等的请求；旧气泡残留的点击直接忽略
            if (_pendingPermissionRequestId != null && reqId != _pendingPermissionRequestId) return;

            // Any choice other than the two named ones, including "", becomes Deny. A missing
            // "choice" property throws and is handled below as Deny.
            var choice = choiceStr switch
            {
                "allow_once" => PermissionElevationChoice.AllowOnce,
                "elevate_session" => PermissionElevationChoice.ElevateSession,
                _ => PermissionElevationChoice.Deny,
            };

            // The toast names whatever level SetPendingRequest last stored. The Task returned by
            // _invokeJS is not awaited.
            if (choice == PermissionElevationChoice.ElevateSession)
                _invokeJS("showToast('权限已提升为 " + PermissionDisplayMeta.GetName(_pendingRequiredLevel) + "')");

            // State is cleared before TrySetResult because continuations may run inline and
            // register the next request; clearing afterward would erase that new request.
            var tcs = _permissionTcs;
            _permissionTcs = null;
            _pendingPermissionRequestId = null;
            tcs.TrySetResult(choice);
        }
        catch (Exception)
        {
            // Malformed JSON resolves the pending prompt as Deny. The id-mismatch return above
            // exits earlier and leaves the prompt pending.
            _permissionTcs?.TrySetResult(PermissionElevationChoice.Deny);
            _permissionTcs = null;
            _pendingPermissionRequestId = null;
        }
    }

    /// <summary>Shift+Tab 快捷键或 JS 切换会话权限等级</summary>
    public void SetPermissionLevel(string json, string? currentSessionId)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The integer is cast without a range check, so any number is forwarded as a level.
            // Parsing comes before the null-session check, so bad JSON with no session simply does
            // nothing.
            var level = (PermissionLevel)doc.RootElement.GetProperty("level").GetInt32();
            if (currentSessionId == null) return;
            _chatService.SetPermissionLevel(currentSessionId, level);
            _invokeJS("showToast('权限已切换为 " + PermissionDisplayMeta.GetName(level) + "')");
        }
        catch (Exception) { }
    }

    public void Reset()
    {
        // 会话切换/退出时若还有等待中的权限请求，按拒绝处理避免协程悬挂
        _permissionTcs?.TrySetResult(PermissionElevationChoice.Deny);
        _permissionTcs = null;
        _pendingPermissionRequestId = null;
    }

    /// <summary>
    /// 从权限请求中提取 run_python 的脚本内容和用途（用于审批区内嵌代码框）。
    /// </summary>
    public static (string script, string purpose)? ExtractScriptReview(PermissionRequest request)
    {
        // A "tool_" prefix is removed regardless of case, so "Tool_run_python" also matches.
        var toolName = request.ToolName.StartsWith("tool_", StringComparison.OrdinalIgnoreCase)
            ? request.ToolName[5..]
            : request.ToolName;

        if (!toolName.Equals("run_python", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            using var inputDoc = JsonDocument.Parse(request.Input);
            // Returns null unless the input is valid JSON with a string "script". "purpose" is
            // optional and defaults to an empty string.
            if (!inputDoc.RootElement.TryGetProperty("script", out var scriptEl) ||
                scriptEl.ValueKind != JsonValueKind.String)
                return null;

            var script = scriptEl.GetString() ?? "";
            var purpose = inputDoc.RootElement.TryGetProperty("purpose", out var purposeEl) &&
                          purposeEl.ValueKind == JsonValueKind.String
                ? purposeEl.GetString() ?? ""
                : "";

            return (script, purpose);
        }
        catch
        {
            return null;
        }
    }
}
