/*
 * Decides whether a tool may go ahead with a write or delete that would replace existing content,
 * and asks the user only in the risky cases. OverwriteAsync and DeleteAsync let missing targets
 * and ordinary overwrites pass at once. For risky cases they build a question and an option list
 * for AskAsync, which relies on AskCoreAsync to show a card through AgentInteractionService.
 * AskCoreAsync refuses when the session is unattended or the card throws. The chosen option text
 * is then mapped to an Outcome, and KeepBoth redirects to a free sibling path from NextFreePath.
 */
using System.IO;
using System.Text;
using AcademicPaperAssistant.Services.Agent.Interaction;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 覆盖前先问用户的小闸门。
///
/// 需要它的场景：dest 已经存在，且源是 .bak 备份或目标是近期交付物。
///   覆盖后的内容不一定是 AI 留着的那份——可能来自一个 .bak 回退、
///   一份刚被同轮流水线写过的交付物。AI 自己是没法区分的，所以一律问。
///
/// 交互渠道复用 AgentInteractionService：无人值守或交互不可用时，
/// 直接返回「用户未确认」+ 不碰文件。比起工具内部直接弹 MessageBox，
/// 这样无人值守时是安全退化而不是卡死。
/// </summary>
internal static class OverwriteGuard
{
    public enum Outcome
    {
        /// <summary>目标不存在，或用户明确点了「仍然执行」，按原计划继续。</summary>
        Proceed,
        /// <summary>改写到 Dest 里的新路径（走 NextFreePath 加后缀），原文件不动。</summary>
        KeepBoth,
        /// <summary>用户点了取消、或交互通道不可用——不改任何文件，Message 说明原因。</summary>
        Cancelled
    }

    /// <summary>
    /// Dest is the path the caller should actually write to: the original for Proceed and
    /// Cancelled, or a suffixed sibling for KeepBoth. Message is set only on Cancelled and carries
    /// the refusal text from AskCoreAsync.
    /// </summary>
    internal sealed class Result
    {
        public Outcome Outcome;
        public string Dest = "";
        public string? Message;
    }

    // AskAsync 按文本判断用户的选择（含「另存」即另存），选项文案别随手改。
    private const string OverwriteOption = "覆盖（目标现有内容将丢失）";
    private const string KeepBothOption = "另存为新文件名（保住现有内容）";
    private const string ProceedOption = "仍然执行（我确认要这么改）";

    /// <summary>
    /// 覆盖类写操作的闸门。
    /// 结果不是 Proceed 时不应按原计划写入；Outcome==KeepBoth 时改写到 Dest。
    /// </summary>
    public static async Task<Result> OverwriteAsync(string toolName, string source, string dest)
    {
        // A blank path is not judged here and passes as Proceed with the same blank Dest.
        if (string.IsNullOrWhiteSpace(dest)) return Proceed(dest);

        // Folders count as existing targets too.
        bool destExists = File.Exists(dest) || Directory.Exists(dest);
        if (!destExists) return Proceed(dest);
        string destName = Path.GetFileName(dest);
        string srcName = string.IsNullOrWhiteSpace(source) ? "" : Path.GetFileName(source);

        // source 是 .bak 而 dest 不是：用备份覆盖会把当前版本顶成旧版本
        bool fromBackup = srcName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                          && !destName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);

        // Example: source "paper.docx.bak" onto "paper.docx" sets fromBackup, while "a.bak" onto
        // "b.bak" does not, and a blank source never counts as a backup. The ledger call also
        // fills writtenAt and writer for the question text.
        bool recent = WriteLedger.IsRecentWrite(dest, out var writtenAt, out var writer);

        // 既不是备份覆盖、也不是近期交付物：常规覆盖，直接放行
        if (!fromBackup && !recent) return Proceed(dest);

        // A backup restore gets a single Confirm option even when the target is also recent, so
        // KeepBoth cannot be chosen there. A target that is only recent gets the overwrite or
        // keep-both choice.
        string question = BuildOverwriteQuestion(srcName, destName, fromBackup, recent, writtenAt, writer);
        return await AskAsync(toolName, question,
            fromBackup ? new[] { ProceedOption } : new[] { OverwriteOption, KeepBothOption }, dest);
    }

    /// <summary>删除类的闸门：只问近期交付物，且选项里没有「另存」。</summary>
    public static async Task<Result> DeleteAsync(string toolName, string target)
    {
        // Deletes are questioned only for paths the ledger reports as recent. Existence is not
        // checked here, and a blank target passes as Proceed.
        if (string.IsNullOrWhiteSpace(target)) return Proceed(target);
        if (!WriteLedger.IsRecentWrite(target, out var writtenAt, out var writer)) return Proceed(target);

        bool versioned = FileVersionStore.IsVersioned(target);
        string question =
            $"「{Path.GetFileName(target)}」是近期交付物：{writtenAt.ToLocalTime():HH:mm:ss} 由 {writer} 写入。"
            + (versioned
                ? "删除前会先存快照，删错可以用 fs_versions restore 找回。\n"
                : "这类文件不在版本快照范围内，删除后找不回来。\n")
            + "确认删除吗？";
        return await AskAsync(toolName, question, new[] { ProceedOption }, target);
    }

    /// <summary>
    /// 批量场景用：整批只问一次，免得逐文件弹窗。
    /// Skip 为真（用户选了含「跳过」的选项）时调用方把这批文件剔掉；
    /// Cancelled 为真时整批放弃，Message 是给 AI 看的原因。
    /// </summary>
    public static async Task<BatchResult> AskBatchAsync(string toolName, string question,
        string[] options, string previewPath)
    {
        // Skip is read from the chosen answer containing 跳过, so the caller's skipping option must
        // carry that text. A one-element options array is shown as a Confirm card.
        var (confirmed, answer, denyMsg) = await AskCoreAsync(toolName, question, options, previewPath);
        if (!confirmed) return new BatchResult { Cancelled = true, Message = denyMsg };
        return new BatchResult { Skip = answer.Contains("跳过") };
    }

    internal sealed class BatchResult
    {
        public bool Cancelled;
        public bool Skip;
        public string? Message;
    }

    private static string BuildOverwriteQuestion(string srcName, string dstName, bool fromBackup,
        bool recent, DateTime writtenAt, string writer)
    {
        var sb = new StringBuilder();
        if (fromBackup)
        {
            sb.AppendLine($"源是备份文件「{srcName}」，目标是「{dstName}」。用备份覆盖会把当前版本换成旧版本"
                          + "（过去就发生过修改稿被原始稿顶掉的事故）。");
        }
        else
        {
            sb.AppendLine($"「{dstName}」会被「{srcName}」覆盖。");
        }

        if (recent)
        {
            sb.AppendLine($"目标在 {writtenAt.ToLocalTime():HH:mm:ss} 由 {writer} 写入，属于近期交付物。"
                          + (FileVersionStore.IsVersioned(dstName)
                              ? "这类文件覆盖前会自动留快照，选了覆盖还能用 fs_versions 回滚。"
                              : "这类文件不在版本快照范围内，覆盖后找不回来。"));
        }

        sb.AppendLine("请选择：");
        return sb.ToString().TrimEnd();
    }

    private static async Task<Result> AskAsync(string toolName, string question, string[] options, string dest)
    {
        // Refusals become Cancelled, keeping the original dest and passing the refusal text on as
        // Message for the AI.
        var (confirmed, answer, denyMsg) = await AskCoreAsync(toolName, question, options, dest);
        if (!confirmed)
            return new Result { Outcome = Outcome.Cancelled, Dest = dest, Message = denyMsg };

        // 「另存为…」只有双选题才有；单选题的默认回答是第一项=继续执行
        if (options.Length > 1 && answer.Contains("另存"))
            return new Result { Outcome = Outcome.KeepBoth, Dest = NextFreePath(dest) };
        return Proceed(dest);
    }

    private static async Task<(bool confirmed, string answer, string? denyMessage)> AskCoreAsync(
        string toolName, string question, string[] options, string previewPath)
    {
        string name = Path.GetFileName(previewPath);

        // 无人值守场景（定时任务/后台执行）不该弹确认卡：弹了也没人点。
        // 直接拒绝并明确话术，让 AI 知道目标未被改动，必要时改用更安全的策略。
        if (AcademicPaperAssistant.Services.Infrastructure.SessionContext.CurrentUnattended)
        {
            return (false, "", $"无人值守场景（定时任务/后台执行）不弹确认卡，已拒绝该操作：`{name}` 未被改动。"
                      + "请在对话里让用户确认后再做，或改用不会覆盖/删除目标的写法。");
        }

        try
        {
            var qr = await AgentInteractionService.Instance.AskQuestionAsync(new QuestionRequest
            {
                Question = question,
                Type = options.Length == 1 ? QuestionType.Confirm : QuestionType.SingleChoice,
                Options = options,
                AllowCustom = false,       // 不让用户用自由文本改写路径，否则等于没问
                ToolName = toolName,
                ToolInputPreview = previewPath,
            });
            // A card the user dismisses is reported as a user cancel, worded differently from the
            // unattended and exception refusals.
            if (!qr.Confirmed)
            {
                return (false, "", $"用户在确认卡里选择了取消，操作未执行，`{name}` 保持原样。"
                          + "不要宣称已完成，可换一种不覆盖目标的做法或向用户说明。");
            }
            // A null FinalAnswer becomes an empty string, which contains no option substring, so
            // AskAsync treats it as Proceed and AskBatchAsync as no skip.
            return (true, qr.FinalAnswer ?? "", null);
        }
        catch (Exception)
        {
            // Any exception from the interaction service becomes a refusal, so the target is left
            // untouched instead of the tool failing.
            return (false, "", $"确认交互不可用，已拒绝该操作：`{name}` 未被改动。请向用户说明后由用户决定。");
        }
    }

    private static Result Proceed(string dest) =>
        new() { Outcome = Outcome.Proceed, Dest = dest };

    private static string NextFreePath(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Tries stem_1 through stem_999 in the same folder and skips names taken by files or
        // folders. For example, with draft.docx and draft_1.docx present, papers\draft.docx gives
        // papers\draft_2.docx.
        for (int i = 1; i <= 999; i++)
        {
            var p = Path.Combine(dir, $"{stem}_{i}{ext}");
            if (!File.Exists(p) && !Directory.Exists(p)) return p;
        }
        return path; // 极端情况让覆盖照常
    }
}
