/*
 * Turns a leading-slash chat message into a routing decision. The text is split into a command
 * word and the rest. Built-in commands are checked first, then user-defined commands, then skill
 * names. The returned result tells the caller whether to show a message, forward text to the
 * agent, or activate a skill. The skill-name set is rebuilt by RegisterSkillCommands and read by
 * ExecuteAsync and BuildHelp, so all access goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>斜杠命令的处理结果。</summary>
public sealed class SlashCommandResult
{
    /// <summary>false：不是已知命令，原文交给 Agent。</summary>
    public bool Handled { get; init; }
    /// <summary>显示给用户的文本；ShouldSendToAi 时同时作为发给 Agent 的消息。</summary>
    public string? Message { get; init; }
    public bool ShouldSendToAi { get; init; }
    /// <summary>要激活的技能名（/技能名）。</summary>
    public string? ActivateSkill { get; init; }

    public static readonly SlashCommandResult NotHandled = new() { Handled = false };
}

/// <summary>
/// 斜杠命令路由：内置命令（/compact、/help）、自定义快捷命令（CustomCommandService）与技能命令（/技能名）。
/// 未知命令不拦截，原样交给 Agent。
/// </summary>
public sealed class SlashCommandRouter
{
    private readonly object _lock = new();
    /// <summary>
    /// Replaced as a whole rather than changed in place; readers only take the reference under the
    /// lock.
    /// </summary>
    private HashSet<string> _skillCommands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>从 SkillRegistry 刷新技能命令（每轮调用，技能可随时安装/卸载）。</summary>
    public void RegisterSkillCommands()
    {
        // A fresh set is filled outside the lock so readers never see a half-built one. If
        // enumeration throws, the catch below swallows it and whatever was gathered so far still
        // replaces the old set.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var (name, info) in SkillRegistry.AgentSkills)
                if (info.IsEnabled) names.Add(name);
            // Every key in Skills is added whether or not it is enabled, unlike AgentSkills, which
            // adds only enabled entries.
            foreach (var name in SkillRegistry.Skills.Keys)
                names.Add(name);
        }
        catch { }
        lock (_lock) _skillCommands = names;
    }

    public async Task<SlashCommandResult> ExecuteAsync(string message, ChatSessionService service)
    {
        var text = message?.Trim() ?? "";
        // A bare "/" or any text not starting with "/" falls through to the agent unchanged.
        if (text.Length < 2 || text[0] != '/') return SlashCommandResult.NotHandled;

        // A space, newline or tab ends the command: "/compact  now" gives command "compact" and
        // rest "now". "/ foo" gives an empty command and is not handled.
        int space = text.IndexOfAny(new[] { ' ', '\n', '\t' });
        var command = (space < 0 ? text[1..] : text[1..space]).Trim();
        var rest = space < 0 ? "" : text[(space + 1)..].Trim();
        if (command.Length == 0) return SlashCommandResult.NotHandled;

        // Lower-cased so "/Help" and "/HELP" also match, and built-ins take precedence over custom
        // commands or skills with the same name.
        switch (command.ToLowerInvariant())
        {
            case "compact":
            {
                // With no current session an empty id is passed, and the service decides what that
                // means.
                var sessionId = SessionContext.CurrentSessionId ?? "";
                var result = await service.CompactSessionNowAsync(sessionId).ConfigureAwait(false);
                var note = result.Applied
                    ? $"📦 对话已压缩（约 {result.TokensBefore} → {result.TokensAfter} tokens）。"
                    : "对话较短，无需压缩。";
                return new SlashCommandResult { Handled = true, Message = note };
            }
            case "help":
                return new SlashCommandResult { Handled = true, Message = BuildHelp() };
        }

        // The leading slash is stripped from stored commands, so "/x" and "x" both match "x". The
        // first match in load order wins.
        var custom = CustomCommandService.LoadCommands()
            .FirstOrDefault(c => string.Equals(c.Cmd.TrimStart('/'), command, StringComparison.OrdinalIgnoreCase));
        // A custom command with a blank prompt is skipped, so the same word can still resolve to a
        // skill.
        if (custom != null && !string.IsNullOrWhiteSpace(custom.Prompt))
        {
            // Extra text after the command is appended after a blank line, e.g. prompt "Polish:"
            // plus rest "para 2" is sent as "Polish:\n\npara 2".
            var prompt = string.IsNullOrEmpty(rest) ? custom.Prompt : custom.Prompt + "\n\n" + rest;
            return new SlashCommandResult { Handled = true, Message = prompt, ShouldSendToAi = true };
        }

        bool isSkill;
        lock (_lock) isSkill = _skillCommands.Contains(command);
        if (isSkill)
        {
            var prompt = string.IsNullOrEmpty(rest) ? $"已激活技能 {command}，请说明你能做什么并开始工作。" : rest;
            return new SlashCommandResult { Handled = true, Message = prompt, ShouldSendToAi = true, ActivateSkill = command };
        }

        return SlashCommandResult.NotHandled;
    }

    private string BuildHelp()
    {
        var sb = new StringBuilder();
        sb.AppendLine("可用命令：");
        sb.AppendLine("- /compact 压缩当前对话");
        sb.AppendLine("- /help 显示本帮助");
        foreach (var c in CustomCommandService.LoadCommands())
            sb.AppendLine($"- {(c.Cmd.StartsWith('/') ? c.Cmd : "/" + c.Cmd)} {c.Desc}");
        List<string> skills;
        // Copied under the lock and sorted case-insensitively, so the help text lists skills in a
        // stable order.
        lock (_lock) skills = _skillCommands.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var s in skills)
            sb.AppendLine($"- /{s} 激活技能");
        return sb.ToString();
    }
}
