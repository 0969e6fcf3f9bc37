/*
 * Plain data carriers for skills: SkillStatusInfo is the flattened view of one skill that the
 * skill page renders as a card, and SkillStateData is the object serialized to and from a skill
 * directory's skill_state.json.
 */
using System;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>技能页卡片显示用的技能状态（SkillRegistry.GetSkillStatuses）</summary>
    public class SkillStatusInfo
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? Version { get; set; }
        public string Description { get; set; } = "";
        /// <summary>
        /// An instance whose InstallState is never set holds the enum's zero member, as do the
        /// three dependency states below.
        /// </summary>
        public SkillInstallState InstallState { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsBuiltIn { get; set; }
        public DependencyState PythonState { get; set; }
        public DependencyState NodeState { get; set; }
        public DependencyState PlaywrightState { get; set; }
        /// <summary>缺失的 Python 包（顿号分隔，最多 5 个）</summary>
        public string PythonMissingText { get; set; } = "";
        /// <summary>缺失的 Node 模块（顿号分隔，最多 3 个）</summary>
        public string NodeMissingText { get; set; } = "";
        /// <summary>
        /// Empty when no install directory has been set; nothing here checks that the path exists.
        /// </summary>
        public string InstallDir { get; set; } = "";
        /// <summary>内置技能源中有更高版本</summary>
        public bool UpdateAvailable { get; set; }
    }

    /// <summary>技能目录下 skill_state.json 的内容</summary>
    public class SkillStateData
    {
        /// <summary>
        /// Starts as true, so a state object created without setting this flag treats the skill as
        /// enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public SkillInstallState InstallState { get; set; }
        public DateTime? LastInstallTime { get; set; }
        /// <summary>
        /// Null means no installed version has been recorded.
        /// </summary>
        public string? InstalledVersion { get; set; }
        public DependencyState PythonState { get; set; }
        public DependencyState NodeState { get; set; }
        public DependencyState PlaywrightState { get; set; }
    }
}
