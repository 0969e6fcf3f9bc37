/*
 * Exposes four agent tools for stored credentials and routes each call to a handler that returns a
 * text reply for the agent. Passwords are only typed or shown inside modal WPF dialogs run through
 * the application Dispatcher. Handler replies carry names, accounts and categories, never password
 * values. Every handler creates its own CredentialService, so the class holds no state.
 */
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Windows;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 凭证管理工具。
/// </summary>
public class CredentialTools : IToolHandler
{
    /// <summary>
    /// The last argument of ToolDef lists the required parameters. kb_list_credentials passes none
    /// because search is optional.
    /// </summary>
    public List<ToolDefinition> GetDefinitions()
    {
        var tools = new List<ToolDefinition>();

        tools.Add(ChatAgentToolService.ToolDef(
            "kb_reveal_credential",
            "查看脱敏凭证原文。弹出主密码验证窗口，验证后直接显示密码（不经过Agent上下文，60秒自动关闭）。用户说「显示密码」「查看密码」时使用",
            new { name = ChatAgentToolService.Str("凭证名称/关键词（匹配名称或备注）") },
            new[] { "name" }));

        tools.Add(ChatAgentToolService.ToolDef(
            "kb_list_credentials",
            "列出已存储的凭证列表（仅名称+账号+分类，不含密码）",
            new { search = ChatAgentToolService.Str("搜索关键词（可选）") }));

        tools.Add(ChatAgentToolService.ToolDef(
            "kb_store_credential",
            "快速创建凭证（用户说「记住这个密码」「保存账号」时使用）。密码由用户在弹窗中输入，不经过 Agent 上下文。",
            new
            {
                name = ChatAgentToolService.Str("凭证名称，如'阿里云服务器'"),
                account = ChatAgentToolService.Str("账号/用户名/手机号"),
                url = ChatAgentToolService.Str("地址/IP/URL（可选）"),
                category = ChatAgentToolService.Str("分类: 服务器/数据库/API密钥/网站/设备/其他（可选）"),
                notes = ChatAgentToolService.Str("备注/用途说明（可选）")
            },
            new[] { "name", "account" }));

        tools.Add(ChatAgentToolService.ToolDef(
            "kb_delete_credential",
            "删除凭证（需完全控制权限）",
            new { name = ChatAgentToolService.Str("凭证名称（精确匹配）") },
            new[] { "name" }));

        return tools;
    }

    /// <summary>
    /// Every handler runs synchronously, and a dialog blocks until closed, so the Task is already
    /// complete when returned. An unrecognised tool name yields a text reply, not an exception.
    /// </summary>
    public Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args,
        IAiProvider provider, CancellationToken ct = default)
    {
        var result = toolName switch
        {
            "kb_reveal_credential" => HandleRevealCredential(args),
            "kb_list_credentials" => HandleListCredentials(args),
            "kb_store_credential" => HandleStoreCredential(args),
            "kb_delete_credential" => HandleDeleteCredential(args),
            _ => "未知凭证工具"
        };
        return Task.FromResult(result);
    }

    // ── 查看凭证 ──

    private static string HandleRevealCredential(Dictionary<string, JsonElement> args)
    {
        var name = ChatAgentToolService.GetStr(args, "name");
        if (string.IsNullOrWhiteSpace(name))
            return "错误: name 不能为空。请提供凭证名称（如 '阿里云服务器'）。";

        // 无人值守（定时任务/后台）下弹窗无法交互且会阻塞任务，直接返回说明
        if (SessionContext.CurrentUnattended)
            return "⚠️ 当前是定时任务/无人值守执行，凭证查看窗口无法弹出。请让用户在对话中手动触发「显示密码」。";

        // 弹出验证窗口，主密码在窗口内输入，不经过 Agent
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            var dialog = new CredentialRevealDialog(name);
            dialog.ShowDialog();
        });

        return $"🔐 已弹出主密码验证窗口，请在新窗口中输入主密码查看「{name}」的密码。密码不经过AI上下文，窗口60秒自动关闭。";
    }

    // ── 列表查询 ──

    private static string HandleListCredentials(Dictionary<string, JsonElement> args)
    {
        // An absent or blank search is passed straight to GetAll, and the header and empty-result
        // text change with it.
        var search = ChatAgentToolService.GetStr(args, "search");
        var svc = new CredentialService();
        var sb = new StringBuilder();
        sb.AppendLine($"## 🔐 已存储凭证{(!string.IsNullOrWhiteSpace(search) ? $"（搜索: {search}）" : "")}");
        sb.AppendLine();

        var all = svc.GetAll(search);

        if (all.Count == 0)
        {
            sb.AppendLine(!string.IsNullOrWhiteSpace(search)
                ? $"未找到匹配「{search}」的凭证。用 kb_list_credentials 查看全部。"
                : "暂无凭证。在「凭证管理」页面通过全库扫描或导入文档添加。");
        }
        else
        {
            sb.AppendLine($"共 {all.Count} 条:\n");
            foreach (var c in all)
            {
                // Each line carries name, account, category and source file only, so the listing
                // can be returned to the agent.
                sb.Append($"- 🔐 **{c.Name}**");
                if (!string.IsNullOrWhiteSpace(c.Account)) sb.Append($" — 账号: `{c.Account}`");
                if (!string.IsNullOrWhiteSpace(c.Category)) sb.Append($" [{c.Category}]");
                if (!string.IsNullOrWhiteSpace(c.SourceFile)) sb.Append($" ← {c.SourceFile}");
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    // ── 创建凭证 ──

    private static string HandleStoreCredential(Dictionary<string, JsonElement> args)
    {
        var name = ChatAgentToolService.GetStr(args, "name");
        var account = ChatAgentToolService.GetStr(args, "account");

        // Name and account are checked before the service is touched, and the master password
        // before any window opens.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(account))
            return "错误: name, account 不能为空";
        var svc = new CredentialService();
        if (!svc.HasMasterPassword())
            return "⚠️ 尚未设置主密码。请先在「凭证管理」页面设置主密码后，才能通过 Agent 创建凭证。";

        CredentialEntry? entered = null;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
            return "⚠️ 当前没有可用界面，无法弹出凭证输入窗口。请到「凭证管理」页面手动新增。";

        dispatcher.Invoke(() =>
        {
            // The dialog is pre-filled with the agent's trimmed values, and the password field is
            // left for the user.
            var dlg = new CredentialEditDialog(new CredentialEntry
            {
                Name = name.Trim(),
                Account = account.Trim(),
                Url = ChatAgentToolService.GetStr(args, "url")?.Trim(),
                Category = ChatAgentToolService.GetStr(args, "category")?.Trim(),
                Notes = ChatAgentToolService.GetStr(args, "notes")?.Trim()
            });
            // Only a confirmed dialog sets entered, and closing or cancelling leaves it null.
            if (dlg.ShowDialog() == true) entered = dlg.Entry;
        });

        // A confirmed entry with a blank password is treated the same as a cancel, so nothing is
        // stored.
        if (entered == null || string.IsNullOrWhiteSpace(entered.Password))
            return "用户取消了凭证输入。";

        // The service is unlocked only after the user has supplied a password, and directly before
        // the entry is added.
        svc.UnlockForAgent();
        svc.Add(entered);

        return $"✅ 已保存凭证「{entered.Name}」（账号: {entered.Account}）。密码只在输入窗口中处理，未进入 Agent 上下文。";
    }

    // ── 删除凭证 ──

    private static string HandleDeleteCredential(Dictionary<string, JsonElement> args)
    {
        var name = ChatAgentToolService.GetStr(args, "name");
        if (string.IsNullOrWhiteSpace(name)) return "错误: name 不能为空";
        var svc = new CredentialService();
        // Matching is on the trimmed name, exact and case-insensitive. With duplicate names only
        // the first entry returned by GetAll is deleted.
        var entry = svc.GetAll(null).FirstOrDefault(c => c.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            return $"❌ 未找到凭证「{name}」。用 kb_list_credentials 查看可用凭证。";
        svc.Delete(entry.Id);

        return $"✅ 已删除凭证「{entry.Name}」（账号: {entry.Account}）。";
    }

}
