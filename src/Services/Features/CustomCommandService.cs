/*
 * Keeps user quick commands as an indented JSON list in commands.json under the configured custom
 * data directory, and rewrites the whole file on every change. LoadCommands hides read and parse
 * errors by returning an empty list. The update paths call LoadCommandsForUpdate, so a file that
 * cannot be read is never replaced: upserting throws and removing returns quietly.
 */
using AcademicPaperAssistant.Services.Infrastructure;
using System.IO;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>自定义快捷命令管理（持久化到 custom/commands.json）</summary>
public static class CustomCommandService
{
    private static readonly string CommandsDir = DataDirConfig.GetPath("custom");
    private static readonly string CommandsFile = Path.Combine(CommandsDir, "commands.json");

    public class CustomCommand
    {
        public string Cmd { get; set; } = "";
        public string Desc { get; set; } = "";
        public string Hint { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string Category { get; set; } = "自定义";
        public string Icon { get; set; } = "⭐";
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static List<CustomCommand> LoadCommands()
    {
        try
        {
            return LoadCommandsForUpdate();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty list; malformed JSON throws.
    /// </summary>
    private static List<CustomCommand> LoadCommandsForUpdate()
    {
        if (!File.Exists(CommandsFile)) return new();
        return JsonSerializer.Deserialize<List<CustomCommand>>(File.ReadAllText(CommandsFile)) ?? new();
    }

    public static void SaveCommands(List<CustomCommand> commands)
    {
        Directory.CreateDirectory(CommandsDir);
        File.WriteAllText(CommandsFile, JsonSerializer.Serialize(commands, JsonOpts));
    }

    /// <summary>从 Skill 同步（创建或更新）一条快捷命令</summary>
    public static void UpsertCommandFromSkill(string cmd, string desc, string hint, string prompt, string icon = "⭐")
    {
        var commands = LoadCommandsForUpdate();
        // Matching uses exact, case-sensitive equality and updates only the first match. An
        // existing entry keeps its Category.
        var existing = commands.Find(c => c.Cmd == cmd);
        if (existing != null)
        {
            existing.Desc = desc; existing.Hint = hint; existing.Prompt = prompt; existing.Icon = icon;
        }
        else
        {
            commands.Add(new CustomCommand { Cmd = cmd, Desc = desc, Hint = hint, Prompt = prompt, Icon = icon, Category = "自定义" });
        }
        SaveCommands(commands);
    }

    /// <summary>删除一条自定义命令</summary>
    public static void RemoveCommand(string cmd)
    {
        List<CustomCommand> commands;
        // A file that cannot be read is left untouched, so nothing is removed and nothing is thrown.
        try { commands = LoadCommandsForUpdate(); } catch { return; }
        // Every entry with this Cmd is removed, duplicates included, and the file is rewritten
        // even when nothing matched.
        commands.RemoveAll(c => c.Cmd == cmd);
        SaveCommands(commands);
    }
}
