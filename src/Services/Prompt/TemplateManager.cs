/*
 * Keeps one lazily created PromptLoader in static state and builds management views over its
 * templates: a listing with per-template metadata, structural validation, and change detection
 * from file write times. Initialize may be called first to choose the directory; otherwise the
 * first GetLoader call creates a loader on the default path. Change detection keeps a static map
 * from template name to write time, which RefreshCache clears. Each method reads the directory and
 * files again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services.Prompt
{
    /// <summary>
    /// 模板管理器（稳定版）
    /// 移除热重载以避免文件监听冲突和潜在异常
    /// </summary>
    public static class TemplateManager
    {
        private static PromptLoader? _loader;
        /// <summary>
        /// Baseline write time per template name, recorded on the first HasTemplateUpdated call for
        /// that name.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _templateLastModified = new();

        /// <summary>
        /// 初始化模板管理器（单次调用）
        /// </summary>
        public static void Initialize(string? templatesDirectory = null)
        {
            // Each call replaces the loader, so calling it again switches every later operation to
            // the new directory.
            _loader = new PromptLoader(templatesDirectory);
        }

        /// <summary>
        /// 获取模板加载器
        /// </summary>
        public static PromptLoader GetLoader()
        {
            if (_loader == null)
            {
                Initialize();
            }
            return _loader!;
        }

        /// <summary>
        /// 列出所有可用模板
        /// </summary>
        public static List<TemplateInfo> ListTemplates()
        {
            var loader = GetLoader();
            var templateNames = loader.GetAvailableTemplates();
            var result = new List<TemplateInfo>();

            foreach (var name in templateNames)
            {
                // A template that fails to load is still listed, with IsValid false and the error
                // text as its description, so one bad file does not stop the listing.
                try
                {
                    var template = loader.LoadTemplate(name);
                    // Only the .json file's write time is read; a template stored only as .yaml or
                    // .yml gets DateTime.MinValue.
                    var filePath = Path.Combine(loader.TemplatesDirectory, $"{name}.json");
                    var lastModified = File.Exists(filePath) ? File.GetLastWriteTime(filePath) : DateTime.MinValue;

                    result.Add(new TemplateInfo
                    {
                        Name = name,
                        DisplayName = template.Name,
                        Description = template.Description,
                        Model = template.Model,
                        LastModified = lastModified,
                        IsValid = true
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new TemplateInfo
                    {
                        Name = name,
                        DisplayName = name,
                        Description = $"加载失败: {ex.Message}",
                        IsValid = false
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// 验证模板是否有效
        /// </summary>
        public static bool ValidateTemplate(string templateName, out string errorMessage)
        {
            errorMessage = "";
            var loader = GetLoader();

            // Checks stop at the first failure, and that failure is the one reported in
            // errorMessage.
            if (!loader.TemplateExists(templateName))
            {
                errorMessage = $"模板不存在: {templateName}";
                return false;
            }

            try
            {
                var template = loader.LoadTemplate(templateName);
                if (string.IsNullOrEmpty(template.Name))
                {
                    errorMessage = "模板缺少 name 字段";
                    return false;
                }
                if (template.Messages == null || template.Messages.Count == 0)
                {
                    errorMessage = "模板缺少 messages 或 messages 为空";
                    return false;
                }
                foreach (var msg in template.Messages)
                {
                    if (string.IsNullOrEmpty(msg.Role))
                    {
                        errorMessage = "消息缺少 role 字段";
                        return false;
                    }
                    // The role comparison is exact and case-sensitive, so "User" is rejected.
                    if (msg.Role != "system" && msg.Role != "user" && msg.Role != "assistant")
                    {
                        errorMessage = $"消息 role 无效: {msg.Role}，应为 system/user/assistant";
                        return false;
                    }
                    if (string.IsNullOrEmpty(msg.Content))
                    {
                        errorMessage = "消息 content 为空";
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"验证失败: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// 检查模板是否已更新（基于文件最后修改时间）
        /// </summary>
        public static bool HasTemplateUpdated(string templateName)
        {
            var loader = GetLoader();
            if (!loader.GetAvailableTemplates().Contains(templateName))
                return false;

            // As in ListTemplates, only the .json file is examined, so a YAML-only template always
            // reports false.
            var filePath = Path.Combine(loader.TemplatesDirectory, $"{templateName}.json");
            if (!File.Exists(filePath))
                return false;

            var lastModified = File.GetLastWriteTime(filePath);
            // The baseline does not move when a newer time is seen, so once a file changes this
            // keeps returning true until RefreshCache. Example: the first call records time T and
            // returns false; after an edit at a later time T2, every call returns true.
            if (_templateLastModified.TryGetValue(templateName, out var cached))
            {
                return lastModified > cached;
            }

            // The first sight of a name only records the baseline and reports no update.
            _templateLastModified[templateName] = lastModified;
            return false;
        }

        /// <summary>
        /// 清除缓存并重新检测模板更新
        /// </summary>
        public static void RefreshCache()
        {
            // After clearing, the next check for each template records a new baseline and returns
            // false.
            _templateLastModified.Clear();
        }

        /// <summary>
        /// 模板信息
        /// </summary>
        public class TemplateInfo
        {
            public string Name { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Description { get; set; } = "";
            /// <summary>
            /// Model stays empty and LastModified stays at its default for entries whose template
            /// failed to load.
            /// </summary>
            public string Model { get; set; } = "";
            public DateTime LastModified { get; set; }
            public bool IsValid { get; set; }
        }
    }
}
