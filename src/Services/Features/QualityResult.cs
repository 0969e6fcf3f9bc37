/*
 * Rates knowledge entries for quality in two stages. Evaluate counts meaningful and garbled
 * characters in the content and returns a verdict, score and reason. Later, JudgePendingAsync
 * sends every entry whose quality_status is pending to the default AI provider and records the
 * keep or reject answer through the knowledge base. Evaluate has no side effects.
 * JudgePendingAsync takes a snapshot of the items, then updates them one at a time and leaves any
 * entry without a readable verdict pending.
 */
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 一次质量评估的结果：结论、分数和理由。
    /// </summary>
    public readonly record struct QualityResult(QualityVerdict Verdict, float Score, string Reason);

    /// <summary>入库质量结论：保留 / 灰边（待智能判定）/ 剔除。</summary>
    public enum QualityVerdict { Accept, Borderline, Reject }

    /// <summary>
    /// 知识条目的质量门：入库时按规则给结论（Evaluate），灰边条目（quality_status = pending）
    /// 之后由 AI 逐条判定保留或剔除（JudgePendingAsync）。
    /// </summary>
    public static class KnowledgeQualityFilter
    {
        /// <summary>有效字符少于此数：剔除。</summary>
        public const int RejectBelowChars = 20;
        /// <summary>有效字符少于此数：灰边。</summary>
        public const int BorderlineBelowChars = 200;

        public static QualityResult Evaluate(string title, string content)
        {
            // title is not used in the rules; null content is treated as empty and is therefore
            // rejected.
            var text = content ?? "";
            int meaningful = 0, garbled = 0;
            foreach (var ch in text)
            {
                // Replacement characters, and control characters other than newline, carriage
                // return and tab, count as garbled. Punctuation and spaces count toward neither
                // total.
                if (ch == '\uFFFD' || (char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t')) garbled++;
                else if (char.IsLetterOrDigit(ch)) meaningful++;
            }
            // Length is checked before the garble ratio. For example, 300 meaningful and 31
            // garbled characters gives 310 > 300, so the entry is rejected, while 30 garbled
            // characters passes.
            if (meaningful < RejectBelowChars)
                return new QualityResult(QualityVerdict.Reject, 0f, $"正文几乎为空（有效字符 {meaningful} 个）");
            // 乱码字符多于有效字符的十分之一：多半是编码错或扫描件抽出的残片
            if (garbled * 10 > meaningful)
                return new QualityResult(QualityVerdict.Reject, 0.1f, $"正文含大量乱码（{garbled} 个）");
            // 20–199 meaningful characters with little garble gives Borderline, which callers
            // store as pending for JudgePendingAsync.
            if (meaningful < BorderlineBelowChars)
                return new QualityResult(QualityVerdict.Borderline, 0.5f, $"正文较短（有效字符 {meaningful} 个）");
            return new QualityResult(QualityVerdict.Accept, 1f, "");
        }

        /// <summary>
        /// 对 quality_status = pending 的条目逐条请 AI 判定：保留的改为 ok，剔除的改为 rejected 并写理由。
        /// AI 不可用或回复读不出结论时，条目保持 pending，留待下次。返回判定了的条数。
        /// </summary>
        public static async Task<int> JudgePendingAsync(CancellationToken ct = default)
        {
            var kb = KnowledgeBaseService.Instance;
            // All items are loaded and filtered in memory, and the list is fixed before any update
            // is made.
            var pending = kb.GetItems().Where(i => i.QualityStatus == "pending").ToList();
            int judged = 0;
            foreach (var item in pending)
            {
                // Cancellation is checked between items and is also passed to SendAsync; items
                // already judged keep their new status.
                if (ct.IsCancellationRequested) break;
                // Only the first 1500 characters are sent, with "..." appended when the text is
                // cut, so the prompt length stays bounded.
                var excerpt = item.Content.Length > 1500 ? item.Content[..1500] + "..." : item.Content;
                var response = await AiProviderFactory.Default.SendAsync(new AcademicPaperAssistant.Services.AI.Models.AiRequest
                {
                    Messages = new List<AcademicPaperAssistant.Services.AI.Models.AiMessage>
                    {
                        new() { Role = "system", Content = "你是知识库质量审核员。判断条目是否值得保留在个人知识库里（有实质内容即保留；空壳、广告、导航残片、乱码剔除）。只回答一行：\"保留：理由\" 或 \"剔除：理由\"。" },
                        new() { Role = "user", Content = $"标题: {item.Title}\n内容: {excerpt}" },
                    },
                    Temperature = 0.1,
                    MaxTokens = 100,
                }, ct);
                if (!response.Success || string.IsNullOrWhiteSpace(response.Content)) continue;
                var answer = response.Content.Trim();
                // The first three characters are taken as the two-character verdict and its colon.
                // For example, "剔除：广告" gives the reason "广告".
                var reason = answer.Length > 3 ? answer[3..].Trim() : "";
                // An answer starting with neither word leaves the item pending and is not counted.
                if (answer.StartsWith("剔除")) kb.UpdateItemQuality(item.Id, "rejected", reason);
                else if (answer.StartsWith("保留")) kb.UpdateItemQuality(item.Id, "ok", "");
                else continue;
                // judged counts only items whose status was actually updated.
                judged++;
            }
            return judged;
        }
    }
}
