/*
 * Keeps five-level numbering templates: four built-in schemes held in memory, plus user presets
 * and the last-used choice stored in one JSON file under the user's application data folder. Every
 * public method reads the whole file again through ReadConfig. Each change is a read-modify-write
 * of the full file through WriteConfig, so there is no cached state between calls. Names are
 * matched case-insensitively everywhere. Input with fewer than five templates is ignored, and only
 * the first five entries are ever stored or returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services
{
    /// <summary>一套 5 级编号模板（编号模式）</summary>
    public class NumberingScheme
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Callers in this store read and write five entries, one per heading level.
        /// </summary>
        public List<string> Templates { get; set; } = new();
    }

    /// <summary>
    /// 编号模式存储：内置四套 + 用户自定义 + 跨会话记住上次使用
    /// 配置文件：%AppData%\AcademicPaperAssistant\numbering_schemes.json
    /// </summary>
    public static class NumberingSchemeStore
    {
        /// <summary>四套内置模式</summary>
        public static List<NumberingScheme> BuiltinSchemes { get; } = new()
        {
            new NumberingScheme
            {
                // The order of this list matters: entry 0 is the fallback that LoadLastUsed
                // returns when no usable recent choice is stored.
                Name = "学位论文·第X章",
                Templates = new List<string> { "第{n}章", "{p}.{n}", "{g}.{p}.{n}", "（{n}）", "①" }
            },
            new NumberingScheme
            {
                Name = "学位论文·阿拉伯数字",
                Templates = new List<string> { "{n}", "{p}.{n}", "{g}.{p}.{n}", "（{n}）", "①" }
            },
            new NumberingScheme
            {
                Name = "期刊·纯数字",
                Templates = new List<string> { "{n}", "{p}.{n}", "{g}.{p}.{n}", "{g}.{p}.{n}", "{g}.{p}.{n}" }
            },
            new NumberingScheme
            {
                Name = "人文社科·中文序号",
                Templates = new List<string> { "{cn}、", "（{cn}）", "{n}．", "（{n}）", "①" }
            }
        };

        /// <summary>配置文件存储结构（上次使用 + 自定义列表）</summary>
        private sealed class ConfigFile
        {
            /// <summary>跨会话记住的上次名称（可为 自定义，或任意非内置/内置名）</summary>
            public string RecentName { get; set; } = "";
            /// <summary>跨会话记住的 5 级模板</summary>
            public List<string> RecentTemplates { get; set; } = new();
            /// <summary>用户自定义预设列表</summary>
            public List<NumberingScheme> Presets { get; set; } = new();
            /// <summary>Set when the file existed but could not be read; such a config is not written back.</summary>
            [JsonIgnore]
            public bool ReadFailed { get; set; }
        }

        /// <summary>
        /// The path is built again on each access from the current user's application data folder.
        /// </summary>
        private static string ConfigFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AcademicPaperAssistant", "numbering_schemes.json");

        /// <summary>判断名称是否为内置模式</summary>
        public static bool IsBuiltin(string name)
        {
            // The comparison ignores case, so "X" and "x" count as the same built-in name.
            return BuiltinSchemes.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>加载上次使用的（跨对话框复用，未命中则返回默认内置第 0 套）</summary>
        public static void LoadLastUsed(out string name, out List<string> templates)
        {
            var cfg = ReadConfig();
            // A missing, malformed or unreadable file gives an empty list, which falls through to
            // the default. If seven templates are stored, only the first five are returned.
            if (cfg.RecentTemplates.Count >= 5)
            {
                // RecentName can be empty here after DeletePreset has cleared it, while the
                // templates are still returned.
                name = cfg.RecentName;
                templates = cfg.RecentTemplates.Take(5).ToList();
                return;
            }
            // 兜底：默认内置第 0 套
            var def = BuiltinSchemes[0];
            name = def.Name;
            // The templates are copied so that callers cannot change the built-in scheme's list.
            templates = new List<string>(def.Templates);
        }

        /// <summary>保存当前用户选择（跨会话记住上次使用）</summary>
        public static void SaveLastUsed(string name, string[] templates)
        {
            // A null array or one with fewer than five templates returns without saving and
            // without an error.
            if (templates == null || templates.Length < 5)
                return;
            var cfg = ReadConfig();
            // A null name is stored as "自定义".
            cfg.RecentName = name ?? "自定义";
            cfg.RecentTemplates = templates.Take(5).ToList();
            // 若名称与某个自定义预设同名，同步更新预设
            var existing = cfg.Presets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            // A custom preset whose name matches a built-in name is never synced here. ToList
            // gives the preset its own list, separate from RecentTemplates.
            if (existing != null && !IsBuiltin(name ?? ""))
            {
                existing.Templates = cfg.RecentTemplates.ToList();
            }
            WriteConfig(cfg);
        }

        /// <summary>从持久化配置加载用户自定义预设</summary>
        public static List<NumberingScheme> LoadCustomPresets()
        {
            var cfg = ReadConfig();
            // The list comes from a fresh read, so changing it does not affect the file.
            return cfg.Presets;
        }

        /// <summary>保存/更新用户自定义预设（按名称去重）；名称不能为空</summary>
        public static void SavePreset(string name, string[] templates)
        {
            if (string.IsNullOrWhiteSpace(name) || templates == null || templates.Length < 5)
                return;
            var cfg = ReadConfig();
            var existing = cfg.Presets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            // If "draft" already exists, saving "Draft" replaces its templates but keeps the
            // stored spelling "draft".
            if (existing != null)
            {
                existing.Templates = templates.Take(5).ToList();
            }
            else
            {
                cfg.Presets.Add(new NumberingScheme { Name = name, Templates = templates.Take(5).ToList() });
            }
            WriteConfig(cfg);
        }

        /// <summary>删除自定义预设（内置模式不可删除）</summary>
        public static void DeletePreset(string name)
        {
            // Built-in names return at once, so nothing is read or written.
            if (IsBuiltin(name)) return;
            var cfg = ReadConfig();
            // Every preset whose name matches, ignoring case, is removed.
            cfg.Presets.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            // 如果删除的是当前名称，清空 RecentName
            if (string.Equals(cfg.RecentName, name, StringComparison.OrdinalIgnoreCase))
            {
                // RecentTemplates are kept, so the next LoadLastUsed returns the same templates
                // with an empty name.
                cfg.RecentName = "";
            }
            WriteConfig(cfg);
        }

        /// <summary>
        /// A missing or malformed file yields an empty config, and the next write then replaces the
        /// file. An unreadable file yields an empty config that is never written back.
        /// </summary>
        private static ConfigFile ReadConfig()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    var cfg = JsonSerializer.Deserialize<ConfigFile>(json);
                    // A file whose JSON deserializes to null also ends in a fresh empty config.
                    if (cfg != null) return cfg;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new ConfigFile { ReadFailed = true };
            }
            catch (Exception)
            {
                // 静默失败，用默认值
            }
            return new ConfigFile();
        }

        private static void WriteConfig(ConfigFile cfg)
        {
            if (cfg.ReadFailed) return;
            try
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                // The folder is created on the first write if it does not exist yet.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // ReadFailed carries JsonIgnore, so it is never written to the file.
                var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
                // The whole file is replaced, and write errors are swallowed, so callers cannot
                // tell whether the save worked.
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception)
            {
                // 静默失败
            }
        }
    }
}
