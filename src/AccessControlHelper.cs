/*
 * Gates feature use for guests and logged-in users through a static registry that maps each
 * feature key to a display name, guest limit, login flag and storage key. Check looks up the key,
 * lets unregistered features and logged-in users through, and sends login-required features to a
 * modal login window. For count-limited features it reads a per-feature counter file under the
 * GuestUsage data directory, blocks at the limit, asks for confirmation on the last free use and
 * otherwise increments. Counters are plain-text integers in files named after the storage key plus
 * ".txt"; the reset methods delete them, and file errors are swallowed throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 访客免费次数 + 登录权限检查。
    /// 每个功能可独立配置：免费次数、是否需要登录。
    /// </summary>
    public static class AccessControlHelper
    {
        // ── 功能权限注册表 ──
        private static readonly Dictionary<FeatureKey, FeatureConfig> FeatureRegistry = new()
        {
            // 需要登录
            [FeatureKey.TopicSelection]   = new FeatureConfig { Name = "AI智能选题", GuestMaxCount = 1, RequireLogin = true, StorageKey = "topic_selection" },
            [FeatureKey.OutlineDesign]    = new FeatureConfig { Name = "大纲AI生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "outline_design" },
            [FeatureKey.PaperWriting]    = new FeatureConfig { Name = "论文AI内容生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "paper_writing" },
            [FeatureKey.ProposalWriting]  = new FeatureConfig { Name = "开题报告生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "proposal_writing" },
            [FeatureKey.AcademicReview]   = new FeatureConfig { Name = "学术论文评审", GuestMaxCount = 1, RequireLogin = true, StorageKey = "academic_review" },
            [FeatureKey.WordTranslation]  = new FeatureConfig { Name = "Word文档翻译", GuestMaxCount = 1, RequireLogin = true, StorageKey = "word_translation" },
            [FeatureKey.WordFormat]       = new FeatureConfig { Name = "Word文档自动排版", GuestMaxCount = 1, RequireLogin = true, StorageKey = "word_format" },
            [FeatureKey.AiHumanizer]      = new FeatureConfig { Name = "论文去AI化", GuestMaxCount = 1, RequireLogin = true, StorageKey = "ai_humanizer" },
            [FeatureKey.IntelligentCitation] = new FeatureConfig { Name = "引用智能检测与补充修正", GuestMaxCount = 1, RequireLogin = true, StorageKey = "intelligent_citation" },
            [FeatureKey.AiChat]           = new FeatureConfig { Name = "学术智能助手", GuestMaxCount = 1, RequireLogin = true, StorageKey = "ai_chat" },
            [FeatureKey.LiteratureReview]= new FeatureConfig { Name = "文献综述生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "literature_review" },
            [FeatureKey.DefenseSimulation]= new FeatureConfig { Name = "论文答辩模拟", GuestMaxCount = 1, RequireLogin = true, StorageKey = "defense_simulation" },
            [FeatureKey.DiagramGeneration]= new FeatureConfig { Name = "AI 流程架构图", GuestMaxCount = 1, RequireLogin = true, StorageKey = "diagram_generation" },
            [FeatureKey.LocalChartGeneration]= new FeatureConfig { Name = "科研图表生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "local_chart_generation" },
            [FeatureKey.PaperReview]= new FeatureConfig { Name = "毕业论文评审", GuestMaxCount = 1, RequireLogin = true, StorageKey = "paper_review" },
            [FeatureKey.KnowledgeBaseEmbed]     = new FeatureConfig { Name = "个人知识库（向量嵌入）", GuestMaxCount = 1, RequireLogin = true, StorageKey = "kb_embedding" },
            [FeatureKey.PatentDisclosure]         = new FeatureConfig { Name = "专利交底书生成", GuestMaxCount = 1, RequireLogin = true, StorageKey = "patent_disclosure" },

            // 免费可用，但有次数限制
            [FeatureKey.MathFormula]      = new FeatureConfig { Name = "数学公式转换", GuestMaxCount = 3, RequireLogin = false, StorageKey = "math_formula" },
            [FeatureKey.TableConverter]   = new FeatureConfig { Name = "表格转换",     GuestMaxCount = 3, RequireLogin = false, StorageKey = "table_converter" },
            [FeatureKey.CitationSearch]   = new FeatureConfig { Name = "引用多源聚合检索",GuestMaxCount = 3, RequireLogin = false, StorageKey = "citation_search" },
            [FeatureKey.CitationVerify]   = new FeatureConfig { Name = "引用真实性验证", GuestMaxCount = 3, RequireLogin = false, StorageKey = "citation_verify" },
            [FeatureKey.CitationFormat]   = new FeatureConfig { Name = "引用格式化",   GuestMaxCount = 3, RequireLogin = false, StorageKey = "citation_format" },
            [FeatureKey.MarkdownExport]   = new FeatureConfig { Name = "Markdown转Word导出", GuestMaxCount = 3, RequireLogin = false, StorageKey = "markdown_export" },
            [FeatureKey.BatchNumbering]   = new FeatureConfig { Name = "批量重新编号",   GuestMaxCount = 3, RequireLogin = false, StorageKey = "batch_numbering" },
        };

        /// <summary>
        /// Resolved once when the type initializes; every counter file is read from, written to and
        /// deleted from this directory.
        /// </summary>
        private static readonly string _usageDir = DataDirConfig.GetPath("GuestUsage");

        /// <summary>
        /// 检查功能权限。
        /// 逻辑：未登录用户超过免费次数时，强制登录才能继续使用。
        /// </summary>
        public static bool Check(FeatureKey key)
        {
            // Only keys present in the registry are restricted, so a new FeatureKey added without
            // an entry here is always allowed.
            if (!FeatureRegistry.TryGetValue(key, out var config))
                return true; // 未注册功能默认放行

            // 已登录：直接放行
            if (LoginHelper.IsLoggedIn())
                return true;

            // 需要登录
            if (config.RequireLogin)
            {
                // Login-required features ignore GuestMaxCount and the counter entirely; a guest
                // is never let through without logging in.
                MessageBox.Show($"【{config.Name}】需要登录后才能使用。", "需要登录", MessageBoxButton.OK, MessageBoxImage.Information);
                var loginWin = new LoginWindow();
                // ShowDialog blocks until the window closes, so the login state can be checked
                // right after.
                loginWin.ShowDialog();
                if (LoginHelper.IsLoggedIn())
                {
                    // 登录成功后刷新服务配置
                    try
                    {
                        // Cached configuration is cleared and the platform provider registration
                        // runs on the thread pool while this thread blocks on it. The refreshed
                        // services are therefore in place before true is returned. A failure in
                        // either step is ignored, and the successful login still grants access.
                        AcademicPaperAssistant.Services.ConfigService.ClearCache();
                        // 同步等待平台服务注册完成
                        Task.Run(async () => await AcademicPaperAssistant.App.RegisterPlatformProvidersAsync()).GetAwaiter().GetResult();
                    }
                    catch { }
                    return true;
                }
                // Reached when the login window closed without a logged-in user.
                return false;
            }

            // 免费可用但有次数限制
            if (config.GuestMaxCount <= 0)
                return true; // 无限次

            // A missing, unreadable or non-numeric counter file counts as zero uses.
            int used = GetUsageCount(config.StorageKey);
            // With GuestMaxCount 3, a guest who has used the feature twice has remaining 1 and
            // gets the last-chance prompt. At 3 uses they are blocked.
            int remaining = config.GuestMaxCount - used;

            // Uses >= rather than ==, so a counter file edited above the limit still blocks.
            if (used >= config.GuestMaxCount)
            {
                // 次数用完展示引导登录提示，点击"是"即跳转登录
                var result = MessageBox.Show(
                    $"访客模式最多可免费使用 {config.GuestMaxCount} 次【{config.Name}】。\n\n" +
                    $"您已用完所有免费次数，登录后可无限使用。\n\n" +
                    $"是否前往登录？",
                    "免费次数已用完",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // Even if this login succeeds, the call still returns false. The action only
                    // runs on the next Check, which then passes through the logged-in branch.
                    var loginWin = new LoginWindow();
                    loginWin.ShowDialog();
                }
                return false;
            }

            // 最后一次免费机会提醒
            if (remaining == 1)
            {
                var continueResult = MessageBox.Show(
                    $"这是您最后 1 次免费使用【{config.Name}】的机会。\n\n" +
                    $"登录后可无限使用。\n\n" +
                    $"是否继续？",
                    "最后一次免费机会",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                // Declining here returns before the counter is incremented, so the last free use
                // is not spent.
                if (continueResult != MessageBoxResult.Yes) return false;
            }

            // 递增使用次数
            IncrementUsage(config.StorageKey);
            // The count is recorded before the feature actually runs, so a use counts even if the
            // operation later fails.
            return true;
        }

        /// <summary>
        /// Reports the stored count for a registered feature without checking login state, and 0
        /// for an unregistered key.
        /// </summary>
        public static int GetUsageCount(FeatureKey key)
        {
            if (!FeatureRegistry.TryGetValue(key, out var config)) return 0;
            return GetUsageCount(config.StorageKey);
        }

        public static void ResetUsage(FeatureKey key)
        {
            if (!FeatureRegistry.TryGetValue(key, out var config)) return;
            try
            {
                // Same path scheme as the private reader and writer, so deleting this file resets
                // the feature to zero uses.
                string filePath = System.IO.Path.Combine(_usageDir, config.StorageKey + ".txt");
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);
            }
            catch { }
        }

        /// <summary>
        /// Deletes every .txt file in the usage directory, not only those belonging to registered
        /// keys. An exception stops the loop, leaving the remaining files in place.
        /// </summary>
        public static void ResetAllUsage()
        {
            try
            {
                if (System.IO.Directory.Exists(_usageDir))
                {
                    foreach (var file in System.IO.Directory.GetFiles(_usageDir, "*.txt"))
                        System.IO.File.Delete(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for keys that are not in the registry.
        /// </summary>
        public static FeatureConfig? GetConfig(FeatureKey key) =>
            FeatureRegistry.TryGetValue(key, out var config) ? config : null;

        private static int GetUsageCount(string storageKey)
        {
            try
            {
                string filePath = System.IO.Path.Combine(_usageDir, storageKey + ".txt");
                if (!System.IO.File.Exists(filePath)) return 0;
                // Trim lets a value with surrounding whitespace or a trailing newline still parse.
                string content = System.IO.File.ReadAllText(filePath).Trim();
                return int.TryParse(content, out int count) ? count : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Does a read-then-write: the current count comes from the file and current plus one is
        /// written back as text.
        /// </summary>
        private static void IncrementUsage(string storageKey)
        {
            try
            {
                // CreateDirectory does nothing if the directory already exists, so this is safe to
                // call on every increment. It makes sure the first use can be written.
                System.IO.Directory.CreateDirectory(_usageDir);
                string filePath = System.IO.Path.Combine(_usageDir, storageKey + ".txt");
                int current = GetUsageCount(storageKey);
                // If the file held a non-numeric value, the read returned 0, so this writes 1. A
                // write failure is swallowed, leaving the count unchanged.
                System.IO.File.WriteAllText(filePath, (current + 1).ToString());
            }
            catch { }
        }
    }
}
