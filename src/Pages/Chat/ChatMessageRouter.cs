/*
 * Maps message type strings to ChatPage methods and invokes the matching one with the JSON
 * document that came with the message. The constructor fills a lookup table once. Each type is
 * bound to a lambda that does one of three things: ignores the document, passes the whole document
 * to the page, or pulls out the root "data" member first. Route then does a single lookup per
 * message and keeps no other state, so the order in which messages are handled is set entirely by
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AcademicPaperAssistant.Pages.Chat;

public class ChatMessageRouter
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer, so "openFeature" and "open_feature"
    /// would be different types. Both snake_case and camelCase keys are registered and must be sent
    /// exactly as written. Each key is assigned once here; assigning a key twice would silently
    /// replace the earlier handler.
    /// </summary>
    private readonly Dictionary<string, Action<JsonDocument>> _handlers = new();

    /// <summary>
    /// Every lambda captures the page passed in, so the router must not outlive it. Lambdas are
    /// Action delegates, so any value a page method returns is discarded and Route cannot await or
    /// observe it.
    /// </summary>
    public ChatMessageRouter(ChatPage page)
    {
        // GetProperty throws KeyNotFoundException when the root has no "data" member. GetString
        // throws InvalidOperationException when "data" is neither a string nor null, and a JSON
        // null reaches the page method as null. Every handler written in this form behaves the
        // same way.
        _handlers["search_sessions"] = d => page.SearchSessions(d.RootElement.GetProperty("data").GetString());
        _handlers["refresh_sessions"] = _ => page.LoadSessions();
        _handlers["scheduler_refresh"] = _ => page.SendSchedulerData();
        _handlers["scheduler_delete"] = d => page.HandleSchedulerDelete(d.RootElement.GetProperty("data").GetString());
        _handlers["select_session"] = d => page.LoadMessages(d.RootElement.GetProperty("data").GetString());
        _handlers["switch_tab"] = d => page.HandleSwitchTab(d);
        _handlers["create_session"] = d => page.CreateSession(d.RootElement.GetProperty("data").GetString());
        _handlers["create_session_in_project"] = d => page.CreateSessionInProject(d.RootElement.GetProperty("data").GetString());
        _handlers["create_project"] = d => page.CreateProject(d.RootElement.GetProperty("data").GetString());
        _handlers["move_session_to_project"] = d => page.MoveSessionToProject(d.RootElement.GetProperty("data").GetString());
        _handlers["create_and_send"] = d => page.HandleCreateAndSend(d);
        _handlers["clear_session"] = _ => page.ClearSession();
        _handlers["close_tab"] = d => page.HandleCloseTab(d);
        _handlers["delete_session"] = d => page.HandleDeleteSession(d);
        _handlers["send_message"] = d => page.HandleSendMessage(d);
        _handlers["edit_resend"] = d => page.HandleEditResend(d);
        _handlers["export_message"] = d => page.HandleExportMessage(d);
        _handlers["rollback_from"] = d => page.HandleRollbackFrom(d);
        _handlers["compress_conversation"] = _ => page.HandleCompressConversation();
        _handlers["toggle_option"] = d => page.HandleToggleOption(d);
        _handlers["select_workspace"] = _ => page.SelectWorkspace();
        _handlers["receive_dropped_file"] = d => page.HandleReceiveDroppedFile(d);
        _handlers["request_local_thumbs"] = d => page.HandleRequestLocalThumbs(d.RootElement.GetProperty("data").GetString());
        _handlers["action_click"] = d => page.HandleActionClick(d.RootElement.GetProperty("data").GetString());
        _handlers["update_title"] = d => page.HandleUpdateTitle(d);
        _handlers["stop_generation"] = _ => page.HandleStopGeneration();
        _handlers["resume_inbox"] = _ => page.HandleResumeInbox();
        _handlers["clear_inbox"] = _ => page.HandleClearInbox();
        _handlers["remove_inbox"] = d => page.HandleRemoveInbox(d.RootElement.GetProperty("data").GetString());
        _handlers["refresh_inbox"] = _ => page.HandleRefreshInbox();
        _handlers["open_workspace"] = _ => page.OpenWorkspaceFolder();
        _handlers["open_trace"] = _ => page.OpenTraceWindow();
        _handlers["openFeature"] = d => page.HandleOpenFeature(d);
        _handlers["openLink"] = d => page.HandleOpenLink(d);
        _handlers["savePng"] = d => page.HandleSavePng(d);
        _handlers["saveSvg"] = d => page.HandleSaveSvg(d);
        _handlers["get_projects"] = _ => page.SendProjectList();
        _handlers["switch_project"] = d => page.SwitchProject(d.RootElement.GetProperty("data").GetString());
        _handlers["permission_response"] = d => page.HandlePermissionResponse(d.RootElement.GetProperty("data").GetString());
        // This handler passes the raw "data" JsonElement rather than a string. The element belongs
        // to the document and can only be read while that document is not disposed.
        _handlers["interaction_pending"] = d => page.HandleInteractionPending(d.RootElement.GetProperty("data"));
        _handlers["open_script_detail"] = d => page.HandleOpenScriptDetail(d.RootElement.GetProperty("data").GetString());
        _handlers["set_permission_level"] = d => page.SetPermissionLevel(d.RootElement.GetProperty("data").GetString());
        _handlers["open_all_features"] = _ => page.HandleOpenAllFeatures();
        _handlers["open_knowledge_base"] = _ => page.HandleOpenKnowledgeBase();
        _handlers["open_citation"] = d => page.HandleOpenCitation(d.RootElement.GetProperty("data").GetString());
        _handlers["open_paper_review"] = _ => page.HandleOpenPaperReview();
        _handlers["open_markdown_export"] = _ => page.HandleOpenMarkdownExport();
        _handlers["open_ai_humanizer"] = _ => page.HandleOpenAiHumanizer();
        _handlers["open_word_format"] = _ => page.HandleOpenWordFormat();
        _handlers["user_action"] = d => page.HandleUserAction(d.RootElement.GetProperty("data").GetString());
        _handlers["set_sidebar_state"] = d => page.HandleSetSidebarState(d);
        _handlers["set_sidebar_collapse"] = d => page.HandleSetSidebarCollapse(d);
        _handlers["switch_model"] = d => page.HandleSwitchModel(d);
        _handlers["get_custom_commands"] = _ => page.HandleGetCustomCommands();
        _handlers["load_points_history"] = d => page.LoadPointsHistoryAsync(d);
        _handlers["load_points_acquisition"] = d => page.LoadPointsAcquisitionAsync(d);
    }

    /// <summary>
    /// Unknown types are ignored without error. Handlers run synchronously on the calling thread
    /// and nothing is caught here, so a missing "data" member or an exception from the page reaches
    /// the caller. The caller also keeps ownership of doc.
    /// </summary>
    public void Route(string type, JsonDocument doc)
    {
        if (_handlers.TryGetValue(type, out var handler))
            handler(doc);
    }
}
