/*
 * Holds the assistant's feature switches and the Python sandbox mode, stored as indented JSON in
 * the data directory. Load builds a new instance on every call, with no caching, and falls back to
 * the property defaults when the file is missing, unreadable or invalid. Save overwrites the file
 * and swallows every failure, so callers get no sign that a change was not stored.
 */
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 助手系统全局配置（灵魂 / 知识库增强 / 会话通知 / Python 作业 / Wiki 上下文等）
    /// 存于数据目录下 assistant_config.json。
    /// </summary>
    public class AssistantConfig
    {
        /// <summary>
        /// Resolved once, when the type is first initialized, so later changes to what
        /// DataDirConfig.GetPath returns are not picked up.
        /// </summary>
        private static readonly string ConfigPath =
            DataDirConfig.GetPath("assistant_config.json");

        /// <summary>灵魂（角色设定/自我认知）开关，默认开启</summary>
        public bool SoulEnabled { get; set; } = true;

        /// <summary>知识库增强开关，默认开启</summary>
        public bool KbEnabled { get; set; } = true;

        /// <summary>助手系统级 Wiki 上下文开关，默认关闭</summary>
        public bool WikiEnabled { get; set; }

        /// <summary>自动 Wiki 上下文开关，默认关闭</summary>
        public bool AutoWikiEnabled { get; set; }

        /// <summary>会话通知开关，默认开启</summary>
        public bool NotifyEnabled { get; set; } = true;

        /// <summary>待确认（awaiting_input）事件提醒开关，默认开启</summary>
        public bool NotifyAwaitingInput { get; set; } = true;

        /// <summary>本轮完成（turn_complete）事件提醒开关，默认开启</summary>
        public bool NotifyTurnComplete { get; set; } = true;

        /// <summary>提醒声音开关，默认开启</summary>
        public bool NotifySound { get; set; } = true;

        /// <summary>
        /// Python 沙箱作业可见化开关，默认开启
        /// </summary>
        public bool PythonJobEnabled { get; set; } = true;

        /// <summary>
        /// Python 沙箱低完整性级别模式：<c>auto</c>（默认）/ <c>on</c> / <c>off</c>。
        /// </summary>
        public string PythonLowIntegrity { get; set; } = "auto";

        public static AssistantConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    // A property missing from the file keeps its initializer value. Example: a
                    // file without NotifySound loads with NotifySound true.
                    return JsonSerializer.Deserialize<AssistantConfig>(json) ?? new AssistantConfig();
                }
            }
            catch { }
            return new AssistantConfig();
        }

        public void Save()
        {
            try
            {
                // CreateDirectory does nothing when the directory already exists, so no existence
                // check is needed.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath,
                    JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
