/*
 * Scores a free-text user message against the registered skills and returns the ones worth
 * suggesting, highest confidence first. It runs three passes over one results table: keyword
 * overlap against an index built from each enabled skill's display name, description, name and,
 * for agent skills, body text; a fixed list of regex intent patterns with preset confidences; and
 * optional boosts taken from the active project's name. The keyword index and skill table are
 * static and built lazily on the first match or listing, so RebuildIndex must be called again
 * after skills are loaded, enabled or disabled. ShouldSuggest and ResetSuggestions track which
 * skills were already offered within one conversation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 技能意图匹配器 — 根据用户输入自动匹配相关技能
    /// 对标 Claude Code 的 skill 自动触发
    /// </summary>
    public static class SkillMatcher
    {
        /// <summary>高置信度阈值（超过此值自动激活）</summary>
        public const double AutoActivateThreshold = 0.7;

        /// <summary>建议阈值（达到此值的匹配结果才会返回）</summary>
        public const double SuggestThreshold = 0.55;

        /// <summary>已建议过的技能（避免重复建议）</summary>
        private static readonly HashSet<string> _suggestedSkills = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>关键词索引（keyword -> (SkillName, Weight)）</summary>
        private static readonly Dictionary<string, List<(string SkillName, double Weight)>> _keywordIndex = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>技能名 -> (displayName, description) 映射</summary>
        private static readonly Dictionary<string, (string DisplayName, string Description, string SkillName)> _skillKeywords = new();

        /// <summary>意图模式匹配规则（regex pattern -> skillName）</summary>
        private static readonly List<(Regex Pattern, string SkillName, double Confidence)> _intentPatterns = new()
        {
            // 论文写作
            (new Regex(@"写.*论文|论文.*写|写.*文章|文章.*写|写.*综述|综述.*写|文献综述", RegexOptions.IgnoreCase), "论文写作", 0.65),
            // 论文润色
            (new Regex(@"润色|美化|修改.*论文|优化.*语言|去AI|AI味|改写.*学术|降AI", RegexOptions.IgnoreCase), "论文润色", 0.6),
            // 选题建议
            (new Regex(@"选题|选题建议|研究方向.*选|研究.*方向.*建议|研究空白", RegexOptions.IgnoreCase), "选题建议", 0.7),
            // 文献综述
            (new Regex(@"文献.*综述|文献.*梳理|研究.*现状|领域.*综述|综述.*生成|综述.*写", RegexOptions.IgnoreCase), "文献综述", 0.65),
            // 翻译
            (new Regex(@"翻译|translate|中译|英译|汉译|译.*英文|译.*中文", RegexOptions.IgnoreCase), "翻译", 0.7),
            // Word文档翻译
            (new Regex(@"Word.*翻译|word.*翻译|文档.*翻译|翻译.*word|翻译.*Word", RegexOptions.IgnoreCase), "Word文档翻译", 0.75),
            // 数据分析
            (new Regex(@"分析.*数据|数据.*分析|统计.*检验|统计.*分析|回归.*分析|方差.*分析|T检验|t检验|卡方", RegexOptions.IgnoreCase), "数据分析", 0.6),
            (new Regex(@"实验.*数据|数据.*处理|统计.*显著|显著.*检验|正态.*检验", RegexOptions.IgnoreCase), "数据分析", 0.55),
            // 图表生成
            (new Regex(@"生成.*图|画.*图|图.*生成|绘制.*图|图表|柱状图|饼图|折线图|散点图|热力图|流程图", RegexOptions.IgnoreCase), "图表生成", 0.7),
            (new Regex(@"可视化|Figure|figure|fig\b.*画|画.*fig", RegexOptions.IgnoreCase), "图表生成", 0.65),
            // 论文审稿
            (new Regex(@"审稿|评审.*论文|评审.*文章|论文.*评审|同行评审|审阅.*论文|peer.?review|review.*paper", RegexOptions.IgnoreCase), "论文审稿", 0.7),
            // 毕业论文评审
            (new Regex(@"毕业.*论文.*评审|论文.*评审.*初稿|论文.*评审.*修改|毕业论文.*审", RegexOptions.IgnoreCase), "毕业论文评审", 0.75),
            // 答辩模拟
            (new Regex(@"答辩|答辩.*模拟|模拟.*答辩|答辩.*准备|defense", RegexOptions.IgnoreCase), "答辩模拟", 0.7),
            // LaTeX
            (new Regex(@"LaTeX|latex|\.tex|编译.*tex|tex.*编译|LaTeX.*模板|tex.*模板", RegexOptions.IgnoreCase), "LaTeX写作", 0.7),
            // 知识整理
            (new Regex(@"整理.*知识|整理.*对话|总结.*对话|对话.*总结|知识.*管理|管理.*知识", RegexOptions.IgnoreCase), "知识整理", 0.55),
            // 参考文献
            (new Regex(@"引用|参考文献|参考.*文献|引文|citation|参考文献.*格式|文献.*引用|引用.*格式", RegexOptions.IgnoreCase), "引用多源聚合检索", 0.6),
            // Word自动排版
            (new Regex(@"Word.*排版|word.*排版|排版.*word|排版.*Word|格式.*调整|文档.*排版|论文.*排版|排版.*论文|按.*规范.*排版|按.*格式.*排版|根据.*规范|格式.*格式化", RegexOptions.IgnoreCase), "Word自动排版", 0.75),
            // Markdown转Word
            (new Regex(@"Markdown.*Word|markdown.*word|md.*转.*word|md.*转.*docx", RegexOptions.IgnoreCase), "Markdown转Word", 0.7),
            // 公式转换
            (new Regex(@"公式.*转换|数学.*公式|LaTeX.*公式|公式.*编辑|MathML", RegexOptions.IgnoreCase), "数学公式转换", 0.65),
            // 表格转换
            (new Regex(@"表格.*转换|Markdown.*表格|表格.*Word|table.*convert", RegexOptions.IgnoreCase), "表格转换", 0.65),
            // ── 项目自建技能 / Claude Code 增强版自研技能 ──
            // 学术入门指导（项目自建增强选题和入门）
            (new Regex(@"知网|CNKI|cnki|如何.*检索|检索.*文献|怎么.*查.*文献|文献.*怎么.*查", RegexOptions.IgnoreCase), "academic-onboarding", 0.65),
            (new Regex(@"期刊.*级别|期刊.*等级|核心.*期刊|北核|南核|北大核心|南大核心|CSSCI|CSCI|CSCD", RegexOptions.IgnoreCase), "academic-onboarding", 0.7),
            (new Regex(@"SCI.*区别|SSCI.*区别|EI.*区别|SCI.*分区|一区|二区|Q1|Q2|影响因子|CiteScore|预警.*期刊|掠夺.*期刊", RegexOptions.IgnoreCase), "academic-onboarding", 0.7),
            (new Regex(@"怎么.*选刊|怎么.*选.*期刊|期刊.*选择|选.*哪.*期刊|投.*哪个.*期刊", RegexOptions.IgnoreCase), "academic-onboarding", 0.65),
            (new Regex(@"怎么.*投稿|投稿.*流程|怎么.*发表|如何.*发表|发表.*论文|论文.*发表", RegexOptions.IgnoreCase), "academic-onboarding", 0.65),
            (new Regex(@"学术.*入门|新手.*论文|第一次.*写.*论文|论文.*小白|小白.*论文|学术.*小白", RegexOptions.IgnoreCase), "academic-onboarding", 0.75),
            // 毕业论文指导（项目自建增强毕业论文全流程）
            (new Regex(@"毕业.*论文|毕设|毕业论文|本科.*论文|硕士.*论文|专科.*论文", RegexOptions.IgnoreCase), "graduation-thesis", 0.7),
            (new Regex(@"开题.*报告|开题报告.*写|怎么写.*开题|任务书", RegexOptions.IgnoreCase), "graduation-thesis", 0.7),
            (new Regex(@"查重|降重|论文.*查重|查重.*论文|重复率|怎么.*降重", RegexOptions.IgnoreCase), "graduation-thesis", 0.65),
            (new Regex(@"盲审|盲审.*没过|盲审.*准备|送审|外审.*论文", RegexOptions.IgnoreCase), "graduation-thesis", 0.7),
            (new Regex(@"毕业.*答辩|学位.*答辩|答辩.*毕业", RegexOptions.IgnoreCase), "graduation-thesis", 0.65),
            (new Regex(@"学位.*论文|学位论文.*规范|毕业论文.*格式|论文.*封面|论文.*声明", RegexOptions.IgnoreCase), "graduation-thesis", 0.65),
        };

        /// <summary>是否已初始化</summary>
        private static bool _indexBuilt;

        /// <summary>
        /// 重置建议跟踪（新对话开始时调用）
        /// </summary>
        public static void ResetSuggestions()
        {
            // Emptying the set lets ShouldSuggest return true again for every skill.
            _suggestedSkills.Clear();
        }

        /// <summary>
        /// 标记某个技能已被建议（避免重复建议）
        /// </summary>
        public static bool ShouldSuggest(string skillName)
        {
            // HashSet.Add returns true only when the name was not yet present, compared
            // case-insensitively, so this both tests and records. The first call for a skill
            // returns true, and later calls return false until ResetSuggestions.
            return _suggestedSkills.Add(skillName);
        }

        /// <summary>
        /// 构建关键词索引（从已加载的技能中）
        /// </summary>
        public static void RebuildIndex()
        {
            // Both tables are emptied before refilling so that removed or newly disabled skills
            // stop matching.
            _keywordIndex.Clear();
            _skillKeywords.Clear();

            // 合并 Markdown 技能和 C# 技能
            foreach (var kv in SkillRegistry.AgentSkills)
            {
                var info = kv.Value;
                // 技能管理页禁用的技能不参与匹配
                if (!info.IsEnabled) continue;
                // The manifest name, not the registry key, becomes the key in both tables.
                var name = info.Manifest.Name;
                var display = info.Manifest.DisplayName ?? name;
                var desc = info.Manifest.Description ?? "";

                // A later agent skill with the same manifest name overwrites this entry, but its
                // keywords do not replace earlier ones, because IndexSkill keeps only the first
                // weight recorded per skill and keyword.
                _skillKeywords[name] = (display, desc, name);

                // 从名称、描述和正文提取关键词
                IndexSkill(name, display, 1.0);
                IndexSkill(name, desc, 0.8);
                IndexSkill(name, name, 0.9);

                // 索引正文中的关键词（权重较低）
                var body = info.Manifest.BodyMarkdown ?? "";
                // Body words are indexed last and at 0.3, so they only add entries for words not
                // already present in the name, display name or description.
                IndexSkill(name, body, 0.3);
            }

            // These entries are keyed by dictionary key, not manifest name. A name already taken
            // by an agent skill, or disabled with it, is skipped, and that comparison is case-sensitive.
            foreach (var kv in SkillRegistry.Skills)
            {
                var name = kv.Key;
                var skill = kv.Value;
                if (!_skillKeywords.ContainsKey(name) && !SkillRegistry.IsDisabled(name))
                {
                    var display = skill.DisplayName ?? name;
                    var desc = skill.Description ?? "";
                    _skillKeywords[name] = (display, desc, name);

                    IndexSkill(name, display, 1.0);
                    IndexSkill(name, desc, 0.8);
                    IndexSkill(name, name, 0.9);
                }
            }

            // The flag is raised only after both loops, and MatchAsync and GetAllKeywords use it
            // to decide on a lazy build.
            _indexBuilt = true;
        }

        private static void IndexSkill(string skillName, string text, double weight)
        {
            // Null, empty or whitespace text adds nothing, which covers manifests without a
            // description or body.
            if (string.IsNullOrWhiteSpace(text)) return;

            // 简单分词：按空白、标点分词 + 中文提取
            var keywords = ExtractKeywords(text);
            foreach (var kw in keywords)
            {
                if (kw.Length < 2) continue;

                if (!_keywordIndex.TryGetValue(kw, out var list))
                {
                    list = new List<(string, double)>();
                    _keywordIndex[kw] = list;
                }

                // 避免重复
                if (!list.Any(x => x.SkillName == skillName))
                {
                    list.Add((skillName, weight));
                }
            }
        }

        /// <summary>
        /// 从文本中提取关键词
        /// </summary>
        private static List<string> ExtractKeywords(string text)
        {
            // Chinese runs are cut greedily into chunks of up to four characters. A six-character
            // run gives a four-character token and then a two-character token, while a
            // five-character run gives one four-character token and drops the last character.
            var keywords = new List<string>();

            // 提取中文词组（2-4个字）
            foreach (Match match in Regex.Matches(text, @"[\u4e00-\u9fff]{2,4}"))
            {
                keywords.Add(match.Value);
            }

            // 提取英文词组
            foreach (Match match in Regex.Matches(text, @"[a-zA-Z]{2,}"))
            {
                // Latin words are lowercased, and digits or punctuation split them, so "GPT4o"
                // yields only "gpt" because a single letter is too short to match.
                keywords.Add(match.Value.ToLowerInvariant());
            }

            return keywords;
        }

        /// <summary>
        /// 根据用户输入匹配相关技能
        /// </summary>
        /// <param name="userMessage">用户输入</param>
        /// <param name="activeProject">当前激活项目（可选，用于增强匹配）</param>
        /// <returns>匹配结果（按置信度降序）</returns>
        public static Task<List<MatchResult>> MatchAsync(string userMessage, string? activeProject = null)
        {
            // The whole match runs synchronously inside one thread-pool task. The returned task
            // completes with the sorted list.
            return Task.Run(() =>
            {
                // The first call builds the index when nothing has called RebuildIndex yet.
                if (!_indexBuilt) RebuildIndex();

                var results = new Dictionary<string, MatchResult>();

                // 1. 关键词匹配
                var userKeywords = ExtractKeywords(userMessage);
                var scoreMap = new Dictionary<string, double>();

                foreach (var kw in userKeywords)
                {
                    if (_keywordIndex.TryGetValue(kw, out var entries))
                    {
                        foreach (var entry in entries)
                        {
                            // Each hit adds 0.7 times the indexed weight: 0.7 for a display-name
                            // word, 0.63 for a name word, 0.56 for a description word and 0.21 for
                            // a body word.
                            var boost = entry.Weight * 0.7; // 每个关键词贡献 0.7 * weight
                            if (!scoreMap.ContainsKey(entry.SkillName))
                                scoreMap[entry.SkillName] = 0;
                            scoreMap[entry.SkillName] += boost;
                        }
                    }
                }

                foreach (var kv in scoreMap)
                {
                    // Raw scores are divided by 3 and capped at 1. Two display-name hits give 1.4
                    // / 3 ≈ 0.47 and are dropped, while three give 2.1 / 3 = 0.7, which reaches
                    // AutoActivateThreshold. Body-only hits need eight occurrences, because 8 ×
                    // 0.21 = 1.68 gives 0.56.
                    var confidence = Math.Min(kv.Value / 3.0, 1.0);
                    if (confidence >= SuggestThreshold)
                    {
                        results[kv.Key] = new MatchResult
                        {
                            SkillName = kv.Key,
                            Confidence = confidence,
                            MatchReason = "关键词匹配"
                        };
                    }
                }

                // 2. 意图模式匹配（正则）
                foreach (var (regex, skillName, confidence) in _intentPatterns)
                {
                    // Patterns are tested against the raw message, and several patterns can name
                    // the same skill. For example, the onboarding patterns at 0.7 and 0.65 combine
                    // to 0.7 + 0.65 × 0.3 = 0.895.
                    if (regex.IsMatch(userMessage))
                    {
                        // 确保技能名匹配（可能大小写不同）
                        var resolvedName = ResolveSkillName(skillName);
                        if (resolvedName != null)
                        {
                            if (!results.TryGetValue(resolvedName, out var existing))
                            {
                                // Every pattern confidence is at least 0.55, so a skill added here
                                // always survives the final filter.
                                results[resolvedName] = new MatchResult
                                {
                                    SkillName = resolvedName,
                                    Confidence = confidence,
                                    MatchReason = "意图模式匹配"
                                };
                            }
                            else
                            {
                                // A pattern hit on a skill already matched adds only 30% of its
                                // confidence. A keyword score of 0.6 plus a 0.7 pattern gives 0.6
                                // + 0.21 = 0.81.
                                existing.Confidence = Math.Min(existing.Confidence + confidence * 0.3, 1.0);
                                existing.MatchReason = existing.MatchReason + " + 意图模式匹配";
                            }
                        }
                    }
                }

                // 3. 项目上下文增强
                if (!string.IsNullOrWhiteSpace(activeProject))
                {
                    // The project name is lowercased and checked by substring, and more than one
                    // branch can fire for the same name.
                    var projectLower = activeProject.ToLower();
                    // 论文相关项目 → 增强论文写作/润色权重
                    if (projectLower.Contains("论文") || projectLower.Contains("paper"))
                    {
                        // BoostSkill also creates results for skills that had no match. Since no
                        // branch adds more than 0.15 to one skill, such entries stay below 0.55,
                        // so project context only raises skills that already matched.
                        BoostSkill(results, "论文写作", 0.15, "项目上下文");
                        BoostSkill(results, "论文润色", 0.10, "项目上下文");
                    }
                    // 翻译项目 → 增强翻译权重
                    if (projectLower.Contains("翻译") || projectLower.Contains("translate"))
                    {
                        BoostSkill(results, "翻译", 0.15, "项目上下文");
                    }
                    // 数据项目 → 增强数据分析/图表权重
                    if (projectLower.Contains("数据") || projectLower.Contains("data") || projectLower.Contains("实验"))
                    {
                        BoostSkill(results, "数据分析", 0.15, "项目上下文");
                        BoostSkill(results, "图表生成", 0.10, "项目上下文");
                    }
                    // 审稿项目 → 增强论文审稿权重
                    if (projectLower.Contains("审稿") || projectLower.Contains("review"))
                    {
                        BoostSkill(results, "论文审稿", 0.15, "项目上下文");
                    }
                }

                // 排序并过滤
                var sorted = results.Values
                    .Where(r => r.Confidence >= SuggestThreshold)
                    .OrderByDescending(r => r.Confidence)
                    .ToList();

                return sorted;
            });
        }

        /// <summary>
        /// 根据模式名解析技能名（模式名用 C# 类名，技能名用 Markdown 名）
        /// </summary>
        private static string? ResolveSkillName(string patternName)
        {
            // 首先尝试直接匹配
            if (_skillKeywords.ContainsKey(patternName))
                return patternName;

            // The exact lookup above is case-sensitive. This fallback returns the first key in
            // enumeration order that equals, contains or is contained in the pattern name,
            // ignoring case, so "翻译" can resolve to "Word文档翻译" when no exact key exists.
            var lower = patternName.ToLower();

            // 模糊匹配：查找包含 pattern 的技能
            return _skillKeywords.Keys.FirstOrDefault(k =>
                k.ToLower() == lower ||
                k.ToLower().Contains(lower) ||
                lower.Contains(k.ToLower()));
        }

        /// <summary>
        /// 增强某个技能的匹配置信度
        /// </summary>
        private static void BoostSkill(Dictionary<string, MatchResult> results, string patternName, double boost, string reason)
        {
            // Boosts go through the same name resolution as intent patterns, so an unresolvable
            // name is a no-op.
            var resolved = ResolveSkillName(patternName);
            if (resolved == null) return;

            if (!results.TryGetValue(resolved, out var existing))
            {
                existing = new MatchResult
                {
                    SkillName = resolved,
                    Confidence = boost,
                    MatchReason = reason
                };
                results[resolved] = existing;
            }
            else
            {
                // Boosts add in full and cap at 1.0, so 0.6 + 0.15 gives 0.75. The reason text is
                // appended to keep a record of each source.
                existing.Confidence = Math.Min(existing.Confidence + boost, 1.0);
                existing.MatchReason += $" + {reason}";
            }
        }

        /// <summary>
        /// 获取技能建议消息（用于 UI 显示）
        /// </summary>
        public static string GetSuggestionMessage(string skillName)
        {
            // This lookup does not trigger a lazy build. Before the index exists, the fallback
            // message with the raw skill name is returned, and both variants embed the skill name
            // as a slash command.
            if (_skillKeywords.TryGetValue(skillName, out var info))
            {
                var displayName = info.DisplayName;
                return $"💡 检测到您可能在**{displayName}**，输入 `/{skillName}` 激活此技能？";
            }
            return $"💡 检测到您可能需要技能「{skillName}」，输入 `/{skillName}` 激活？";
        }

        /// <summary>
        /// 获取自动激活消息
        /// </summary>
        public static string GetAutoActivateMessage(string skillName)
        {
            // The display name is used when the skill is in the table, and otherwise the raw name
            // appears without bold markup.
            if (_skillKeywords.TryGetValue(skillName, out var info))
            {
                return $"🔧 已自动激活技能：**{info.DisplayName}**";
            }
            return $"🔧 已自动激活技能：{skillName}";
        }

        /// <summary>
        /// 获取所有关键词索引（供外部查看）
        /// </summary>
        public static IReadOnlyDictionary<string, (string DisplayName, string Description, string SkillName)> GetAllKeywords()
        {
            // The live dictionary is returned behind a read-only interface, so a later
            // RebuildIndex changes what an earlier caller sees.
            if (!_indexBuilt) RebuildIndex();
            return _skillKeywords;
        }

        /// <summary>匹配结果</summary>
        public class MatchResult
        {
            /// <summary>
            /// MatchResult is a class, so the instance obtained through TryGetValue is the one
            /// stored in the results table. The in-place confidence updates in MatchAsync and
            /// BoostSkill rely on this.
            /// </summary>
            public string SkillName { get; set; } = "";
            public double Confidence { get; set; }
            public string MatchReason { get; set; } = "";
        }
    }
}
