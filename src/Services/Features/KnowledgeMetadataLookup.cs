/*
 * Looks up a library entry's scholarly metadata online and turns the matched records into a write
 * plan that respects existing provenance. FetchAndPlanAsync queries Providers by DOI or by
 * flattened title, passes the records to PlanFromRecords, and writes nothing. Apply then sends the
 * planned values and the merged provenance table to the knowledge base in one update. Describe
 * turns the plan and the number of fields written into a status message. Plan is the only state
 * carried between these steps, and fetch errors are stored in it rather than thrown.
 */
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 入库时的第二条补全路：联网文献库。
    ///
    /// 抽取只管 DOI / 年份 / 期刊 / 卷期页这几个结构化格式字段；同一篇论文的官方元数据，
    /// 各家文献库都有。这里按 DOI 或标题去几个文献源里找，把候选交给
    /// <see cref="KnowledgeMetadataExtractor.FromRemoteRecords"/> 认定是不是这一篇
    /// （标题相似度低于 60% 的候选认不上）。
    ///
    /// <para><b>机器不覆盖手工</b>：DOI、期刊、卷期页、arXiv 编号、年份只补空格子，
    /// 已有来源的字段按 <see cref="KnowledgeMetaProvenance.CanMachineOverwrite"/> 决定能否覆盖：
    /// 联网补全的可以覆盖正文抽取的，正文抽取的不能覆盖联网的。</para>
    /// </summary>
    public static class KnowledgeMetadataLookup
    {
        /// <summary>联网检索时请求的候选条数。</summary>
        public const int CandidateTopK = 5;

        /// <summary>有 DOI 时按 DOI 查，否则按标题查；查询串为空时返回空表。</summary>
        /// <param name="knownDoi">已知的 DOI，可为空。</param>
        public static async Task<List<CitationResult>> FetchAsync(string title, string knownDoi)
        {
            // A known DOI takes priority and is sent after trimming; the title is used for the
            // query only when the DOI is blank.
            string query = !string.IsNullOrWhiteSpace(knownDoi) ? knownDoi.Trim() : BuildQuery(title);
            if (query.Length == 0)
            {
                return [];
            }
            // Asks for CandidateTopK results from the sources named in Providers.
            return await CitationSearchService.MultiSourceSearchAsync(query, CandidateTopK, Providers);
        }

        /// <summary>把标题压成单行，最长 200 个字符。</summary>
        private static string BuildQuery(string? title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return "";
            }
            // Splitting with a null separator splits on any whitespace, so line breaks and runs of
            // spaces collapse to single spaces. For example, "Deep\n  Learning" becomes "Deep
            // Learning".
            string flat = string.Join(" ", title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            return flat.Length > 200 ? flat[..200] : flat;
        }

        /// <summary>把候选记录翻译成「要补什么」，纯函数（单测不碰网络）。
        /// <paramref name="records"/> 为 null 或空时，计划里没有候选。</summary>
        public static Plan PlanFromRecords(
            string title,
            string? knownDoi,
            IReadOnlyDictionary<string, KnowledgeMetaProvenance.Entry>? existingProvenance,
            IReadOnlyDictionary<string, string>? currentValues,
            IEnumerable<CitationResult>? records)
        {
            // The existing provenance is copied into a new ordinal dictionary, so the caller's
            // table is not changed when the plan overwrites entries.
            var plan = new Plan
            {
                Provenance = existingProvenance == null
                    ? new Dictionary<string, KnowledgeMetaProvenance.Entry>(StringComparer.Ordinal)
                    : new Dictionary<string, KnowledgeMetaProvenance.Entry>(existingProvenance, StringComparer.Ordinal),
            };
            var resolved = records?.ToList() ?? [];
            // Candidates is set before matching, so Describe can tell "no results" apart from
            // "results but no match".
            plan.Candidates = resolved.Count;
            if (resolved.Count == 0)
            {
                return plan;
            }

            var remote = resolved.Select(r => new KnowledgeMetadataExtractor.RemoteRecord(
                r.Title, r.Journal, r.Year, r.Doi, r.VolumePages, r.Url, r.Source)).ToList();
            // FromRemoteRecords decides whether any record is this paper; an empty Values
            // collection is read as no admissible match.
            KnowledgeMetadataExtractor.ExtractionResult found = KnowledgeMetadataExtractor.FromRemoteRecords(title, remote, knownDoi);
            if (found.Values.Count == 0)
            {
                return plan;
            }
            plan.Admissible = true;
            // The provider on the first provenance entry is the name that Describe shows.
            plan.Provider = found.Provenance.Values.FirstOrDefault().Provider;

            foreach (string field in KnowledgeMetaProvenance.Fields)
            {
                // A field is skipped when it has no incoming value or its provenance entry is
                // missing or null.
                if (!found.Has(field) || found.Entry(field) is not KnowledgeMetaProvenance.Entry incoming)
                {
                    continue;
                }
                // A field counts as filled only if its current value is not blank; a
                // whitespace-only value is treated as empty.
                bool filled = currentValues != null
                           && currentValues.TryGetValue(field, out string? current)
                           && !string.IsNullOrWhiteSpace(current);

                // With no recorded provenance, a filled value of unknown origin is kept and an
                // empty field is written.
                if (!plan.Provenance.TryGetValue(field, out KnowledgeMetaProvenance.Entry prior))
                {
                    if (filled)
                    {
                        plan.KeptAsIs.Add(field);
                        continue;
                    }
                }
                else if (!KnowledgeMetaProvenance.CanMachineOverwrite(prior.Origin, incoming.Origin))
                {
                    // With prior provenance, the origin rule alone decides, even for a filled
                    // value. For example, a prior extract with an incoming remote is overwritten,
                    // and a prior manual value is always kept.
                    plan.KeptAsIs.Add(field);
                    continue;
                }

                // Writes and Provenance are updated together, so the table encoded in Apply
                // matches exactly what is written.
                plan.Writes[field] = found.Value(field);
                plan.Provenance[field] = incoming;
            }
            return plan;
        }

        /// <summary>把计划落库，返回写入的字段数。</summary>
        public static int Apply(KnowledgeBaseService kb, long itemId, Plan plan)
        {
            if (!plan.HasWrites)
            {
                return 0;
            }
            // Fields not in the plan are passed as null. The provenance table is encoded in full,
            // with old and new entries together.
            kb.UpdateItemScholarlyMetadata(
                itemId,
                plan.Writes.TryGetValue("doi", out string? doi) ? doi : null,
                plan.Writes.TryGetValue("journal", out string? journal) ? journal : null,
                plan.Writes.TryGetValue("volume_pages", out string? volume) ? volume : null,
                plan.Writes.TryGetValue("arxiv_id", out string? arxiv) ? arxiv : null,
                plan.Writes.TryGetValue("year", out string? year) ? year : null,
                KnowledgeMetaProvenance.Encode(plan.Provenance));
            return plan.Writes.Count;
        }

        /// <summary>状态文案。</summary>
        public static string Describe(Plan plan, int writtenCount)
        {
            // The checks follow the pipeline order: fetch error, no candidates, no match, and
            // finally nothing written.
            if (!string.IsNullOrWhiteSpace(plan.FetchError))
            {
                return $"联网补全没有结果：{plan.FetchError}。库里的内容一个字都没改。";
            }
            if (plan.Candidates == 0)
            {
                // The "five sources" wording matches the five names in Providers.
                return "联网补全没有结果：五个数据源都没有返回候选（中文源要本机浏览器服务在跑，境外源要能出网）。库里的内容一个字都没改。";
            }
            if (!plan.Admissible)
            {
                // The 60% in this message is a literal and needs to stay in step with the
                // title-similarity threshold that FromRemoteRecords applies.
                return $"找回 {plan.Candidates} 条候选，但没有一条能被认定就是这一篇" +
                       $"（标题相似度都低于 {60:0}%）。" +
                       "确认条目标题是文献原题再试一次；库里没有改动。";
            }
            // An admissible match with nothing written means every matched field was kept by the
            // filled-value or origin rule.
            if (writtenCount == 0)
            {
                string kept = string.Join("、", plan.KeptAsIs.Select(KnowledgeMetaProvenance.Label));
                return $"匹配上了（{plan.Provider}），但这些字段本来就有值，一个都没覆盖" + (kept.Length > 0 ? $"：{kept}。" : "。");
            }
            // Field keys are shown through Label, so "volume_pages" is listed as "卷页".
            string filled = string.Join("、", plan.Writes.Keys.Select(KnowledgeMetaProvenance.Label));
            string keptSuffix = plan.KeptAsIs.Count > 0
                ? $"；{string.Join("、", plan.KeptAsIs.Select(KnowledgeMetaProvenance.Label))}是手填或来路不明的值，没有动"
                : "";
            return $"来自 {plan.Provider}：已写入 {filled}{keptSuffix}。";
        }

        /// <summary>抓取并生成计划，异步但<b>不在这里写库</b>——落库交给 <see cref="Apply"/>。
        /// 抓取出错时把错误放进 <see cref="Plan.FetchError"/>，不抛异常。</summary>
        public static async Task<Plan> FetchAndPlanAsync(
            string title,
            string? knownDoi,
            IReadOnlyDictionary<string, KnowledgeMetaProvenance.Entry>? existingProvenance,
            IReadOnlyDictionary<string, string>? currentValues)
        {
            // A blank title fails early even when a DOI is known, because the match compares
            // titles.
            if (string.IsNullOrWhiteSpace(title))
            {
                return new Plan { FetchError = "条目标题为空，无法联网匹配——匹配靠的就是标题" };
            }
            try
            {
                List<CitationResult> records = await FetchAsync(title, knownDoi);
                return PlanFromRecords(title, knownDoi, existingProvenance, currentValues, records);
            }
            catch (Exception ex)
            {
                // Any exception from the search becomes a readable message. The returned plan then
                // has zero candidates and no writes, so Apply writes nothing.
                return new Plan { FetchError = AiErrorPresenter.Friendly(ex.Message) };
            }
        }

        /// <summary>一次入库补全查询的数据源。</summary>
        public static readonly string[] Providers = { "CNKI", "Wanfang", "CrossRef", "OpenAlex", "arXiv" };

        /// <summary>一次联网补全的计划。</summary>
        public sealed class Plan
        {
            /// <summary>数据源返回的候选条数。</summary>
            public int Candidates;

            /// <summary>候选里至少有一条被认定就是这一篇。</summary>
            public bool Admissible;
            public bool HasWrites => Writes.Count > 0;

            /// <summary>要落的值，key 是元数据键（doi / journal / …）。</summary>
            public readonly Dictionary<string, string> Writes = new(StringComparer.Ordinal);

            /// <summary>落库后整张来源表（旧的 + 新的）。</summary>
            public Dictionary<string, KnowledgeMetaProvenance.Entry> Provenance = new(StringComparer.Ordinal);

            /// <summary>匹配上了，但因为写方向不允许而没有覆盖的字段。</summary>
            public readonly List<string> KeptAsIs = [];

            /// <summary>抓取本身失败时的说明。</summary>
            public string FetchError = "";

            /// <summary>匹配上的数据源名，用于状态文案。</summary>
            public string Provider = "";
        }
    }
}
