/*
 * Implements the agent's file-changing tools. GetDefinitions advertises ten tool schemas, and
 * ExecuteAsync routes a tool name to one handler, which returns a user-facing text result. Nearly
 * every handler first resolves its path through FileSystemReadTools.ResolvePathFullAccess, and the
 * writers that create or replace content also pass ProjectWriteGuard.Check. Steps that overwrite
 * or delete take a FileVersionStore snapshot first. Successful writes are recorded in WriteLedger,
 * which later read-before-write checks and overwrite confirmation cards consult. Handlers that
 * change file content then invalidate cached fs_read results and schedule a workspace summary
 * update, so later reads see the new state.
 */
using System.Text;
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>文件系统写入工具处理器</summary>
public class FileSystemWriteTools : IToolHandler
{
    /// <summary>一次 fs_cp 目录复制中最多为多少个"将被覆盖的已有文件"各存一份快照。目录动辄几百上千文件，
    /// 不封顶时每个文件都要存一次快照，复制会被拖慢。封顶后超出的部分照常覆盖但不存快照。</summary>
    private const int MaxOverwriteSnapshotsPerTree = 50;

    /// <summary>
    /// Builds the schema list the model sees. Each entry pairs a name and a description with an
    /// anonymous object whose properties become string parameters. The descriptions carry usage
    /// rules to the model, such as splitting large writes into one overwrite followed by appends,
    /// or confirming the original text before fs_edit. Editing this text therefore changes how the
    /// model calls these tools.
    /// </summary>
    public List<ToolDefinition> GetDefinitions()
    {
        var defs = new List<ToolDefinition>();
        defs.Add(ChatAgentToolService.ToolDef("fs_write", "写入文本文件。mode=overwrite(默认,覆盖/创建)/append(追加到末尾)。大文件(>15KB)拆分为多次调用: 首次overwrite,后续append。⚠️不要直接写.docx(二进制文件),创建docx用tool_markdown_to_word转换md,编辑docx用docx_edit",
            new { filepath = ChatAgentToolService.Str("文件路径"), content = ChatAgentToolService.Str("要写入的内容"), mode = ChatAgentToolService.Str("overwrite(默认)/append") }, "filepath", "content"));
        defs.Add(ChatAgentToolService.ToolDef("fs_mv", "移动/重命名文件或目录。目标是近期交付物、或源是 .bak 时会弹确认卡让用户选覆盖/另存为/取消，用户取消则不执行",
            new { source = ChatAgentToolService.Str("源路径"), dest = ChatAgentToolService.Str("目标路径") }, "source", "dest"));
        defs.Add(ChatAgentToolService.ToolDef("fs_mv_batch", "批量移动文件/目录到目标目录（创建项目后迁移文件的利器）。目标目录里已存在的近期交付物会被列出并弹确认卡，用户可选全部覆盖或跳过冲突项",
            new { sources = ChatAgentToolService.Str("逗号分隔的源路径列表，如 'a.md,b.md,data/'"), dest_dir = ChatAgentToolService.Str("目标目录") }, "sources", "dest_dir"));
        defs.Add(ChatAgentToolService.ToolDef("fs_cp", "复制文件或目录（含子目录）。目标近期被写过（交付物）或源是 .bak 时会弹确认卡让用户选覆盖/另存为/取消，用户取消则不执行",
            new { source = ChatAgentToolService.Str("源路径"), dest = ChatAgentToolService.Str("目标路径") }, "source", "dest"));
        defs.Add(ChatAgentToolService.ToolDef("fs_delete", "删除文件或空目录。删近期交付物会先弹确认卡，用户取消则不删除；受版本管理的文件删除前自动存快照，删错可 fs_versions restore 找回",
            new { filepath = ChatAgentToolService.Str("要删除的文件或目录路径") }, "filepath"));
        defs.Add(ChatAgentToolService.ToolDef("fs_mkdir", "创建目录（含父目录）。未绑定项目时禁止在工作区根新建顶层目录，需先绑定项目或设置临时归属",
            new { path = ChatAgentToolService.Str("目录路径") }, "path"));
        defs.Add(ChatAgentToolService.ToolDef("fs_set_temp_base", "设置本会话临时写入归属目录（相对工作区，约定 _temp/ 下）。未绑定项目且用户选择临时归属后调用；此后相对路径读写以该目录为基准。绑定项目后自动失效",
            new { path = ChatAgentToolService.Str("相对工作区的目录路径，如 _temp/20261124_a1b2c3d4") }, "path"));
        defs.Add(ChatAgentToolService.ToolDef("fs_edit", "精确文本替换(old_string→new_string)。⚠️old_string必须和文件中完全一致(含空格/换行/缩进),务必先用fs_read确认原文再构造old_string,不要凭grep结果或记忆操作。非唯一匹配时设replace_all=true。连续失败3次请用fs_read复核原文",
            new { filepath = ChatAgentToolService.Str("文件路径"), old_string = ChatAgentToolService.Str("要替换的原文(唯一匹配)"), new_string = ChatAgentToolService.Str("替换后的新文本"),
            replace_all = ChatAgentToolService.Str("是否替换所有匹配项，默认false。慎用，只能用于确定无歧义的全量替换") }, "filepath", "old_string", "new_string"));
        defs.Add(ChatAgentToolService.ToolDef("fs_merge", "合并多个文本文件",
            new { source_files = ChatAgentToolService.Str("源文件路径,逗号分隔"), target_file = ChatAgentToolService.Str("目标文件路径"), separator = ChatAgentToolService.Str("分隔符,默认\\n\\n---\\n\\n") }, "source_files", "target_file"));
        defs.Add(ChatAgentToolService.ToolDef("fs_versions", "文件版本管理(文本+图片)。破坏性操作(fs_write/fs_edit/fs_section/fs_merge/fs_cp/fs_mv/fs_delete)覆盖或删除前自动存快照，误改可回滚；图片只存不比对,restore 同样能找回被覆盖/删除的原图。action=list(列出版本快照:编号/时间/触发操作)/diff(对比两版本,a、b传版本号或current,b缺省=current,返回增删改行统计+逐行摘要)/restore(回滚到某版,version=编号或省略=最近一版,回滚前当前状态自动再快照,可撤销回滚;文件已被删掉时 restore 会把快照原样写回)。Word文档版本请用 docx_edit 的 list_versions/diff_versions/restore_version",
            new { filepath = ChatAgentToolService.Str("文件路径"), action = ChatAgentToolService.Str("list(默认)/diff/restore"),
            a = ChatAgentToolService.Str("diff:版本A(编号或current,缺省=最早快照)"), b = ChatAgentToolService.Str("diff:版本B(缺省=current)"),
            version = ChatAgentToolService.Str("restore:目标版本号,省略=最近一版"), max_changes = ChatAgentToolService.Str("diff:最多显示多少处差异,默认30") }, "filepath"));
        return defs;
    }

    /// <summary>
    /// Cancellation is checked once, before dispatch. The token is not passed into the handlers. An
    /// unrecognised tool name yields a tool error string instead of an exception.
    /// </summary>
    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return toolName switch
        {
            "fs_write" => HandleWrite(args),
            "fs_mv" => await HandleMove(args),
            "fs_mv_batch" => await HandleMoveBatch(args),
            "fs_cp" => await HandleCopy(args),
            "fs_delete" => await HandleDelete(args),
            "fs_mkdir" => HandleMkdir(args),
            "fs_set_temp_base" => HandleSetTempBase(args),
            "fs_edit" => HandleEdit(args),
            "fs_merge" => HandleMerge(args),
            "fs_versions" => HandleVersions(args),
            _ => ChatAgentToolService.ToolError("未知工具")
        };
    }

    // ======== 写入路径副作用：覆盖对比 + 写入账本 ========

    /// <summary>写入（或创建）一个文本文件。
    /// 已存在的文件用 overwrite 覆盖时，若本会话近 2 小时没写过、也没读过它，则拒绝覆盖并要求先 fs_read。
    /// 覆盖前对受版本管理的文件自动存快照（SnapshotIfVersioned），写入后登记写入账本。</summary>
    private static string HandleWrite(Dictionary<string, JsonElement> args)
    {
        // A missing content argument becomes an empty string. Writing with no content therefore
        // creates an empty file or empties an existing one, subject to the read-before-write check
        // below.
        var path = ChatAgentToolService.GetStr(args, "filepath");
        if (string.IsNullOrWhiteSpace(path)) return ChatAgentToolService.ToolError("filepath 不能为空");
        var content = ChatAgentToolService.GetStr(args, "content") ?? "";
        var mode = ChatAgentToolService.GetStr(args, "mode");
        if (string.IsNullOrWhiteSpace(mode)) mode = "overwrite";

        // fs_write 与 create_word/md_to_word 同一口径：必须写进工作区/项目。
        var resolved = FileSystemReadTools.ResolvePathFullAccess(path);
        if (resolved == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
        // Check returns a message when writing at this location is not allowed. That message is
        // returned unchanged as the tool error.
        var gate = ProjectWriteGuard.Check(resolved, "fs_write");
        if (gate != null) return ChatAgentToolService.ToolError(gate);
        var path2 = resolved;
        // The extension is lowercased before comparison, so ".BAT" is refused as well. The refusal
        // happens before any directory is created.
        var ext = Path.GetExtension(path2).ToLowerInvariant();
        // 禁止写 .bat/.cmd 文本文件，运行脚本由 run_script 工具生成。
        if (ext == ".bat" || ext == ".cmd")
            return ChatAgentToolService.ToolError("禁止用 fs_write 写 .bat/.cmd 文件。请用 run_script 工具生成运行脚本。");

        try
        {
            var dir = Path.GetDirectoryName(path2);
            // Creating missing parent directories first lets a write to a new nested path such as
            // notes/ch1/draft.md succeed in a single call.
            if (dir != null) Directory.CreateDirectory(dir);

            var ext2 = Path.GetExtension(path2).ToLower();
            // existedBefore is captured before anything is written. The reply verb, the snapshot
            // decision and the read-before-write gate all depend on the file's state prior to this
            // call. An existing file is snapshotted in either mode, with the trigger recorded as
            // "fs_write_" plus the mode.
            var existedBefore = File.Exists(path2);
            // 覆盖已有文件前必须本会话读过它（近 2 小时本会话写过的除外），否则拒绝覆盖。
            if (existedBefore && mode == "overwrite" && !WriteLedger.IsRecentWrite(path2, TimeSpan.FromHours(2))
                && !ReadLedger.WasRead(path2))
                return FsErrorCodes.Wrap("READ_BEFORE_WRITE", "文件已存在且本会话未读取过。请先 fs_read 确认内容再覆盖：" + path2 + "（或改用 mode=append）");
            // 先读出将被覆盖的旧内容，用于统计新旧内容的行数差异。
            // 读取失败或文件超过 1MB 时当作"内容未知"，不影响主流程。
            int? overwriteSnapshotVersion = existedBefore ? FileVersionStore.SnapshotIfVersioned(path2, "fs_write_" + mode) : null;
            // oldText stays null for new files, for .xlsx files, for files of 1 MB or more, and
            // when reading throws. BuildDiffSummary then treats the content as wholly new.
            string? oldText = null;
            if (existedBefore && ext2 != ".xlsx" && ext2 != ".bat" && ext2 != ".cmd")
            {
                try
                {
                    var fi = new FileInfo(path2);
                    // 1_048_576 bytes is 1 MiB. The comparison is strict, so a file of exactly
                    // that size is not read.
                    if (fi.Length < 1_048_576) oldText = File.ReadAllText(path2);
                }
                catch { }
            }

            // For .xlsx, the content is parsed as CSV and the whole workbook is rebuilt. There is
            // no text to extend, which is why append is refused before anything is written.
            if (ext2 == ".xlsx")
            {
                // .xlsx 是 ZIP+XML 二进制，无法用 File.WriteAllText 直接写，需通过 OpenXML SDK 写入
                if (mode == "append") return ChatAgentToolService.ToolError("fs_write append 模式不支持 .xlsx 文件，请使用 overwrite 模式");
                // ConvertCsvToXlsx builds a fresh package at this path, so an existing workbook is
                // replaced rather than merged.
                ConvertCsvToXlsx(path2, content);
            }
            else if (ext2 == ".bat" || ext2 == ".cmd")
            {
                // 批处理文件使用 CP936(GBK) 编码
                if (mode == "append" && File.Exists(path2))
                    File.AppendAllText(path2, content, System.Text.Encoding.GetEncoding(936));
                else
                    File.WriteAllText(path2, content, System.Text.Encoding.GetEncoding(936));
            }
            else
            {
                // 其它文本文件：append 追加、overwrite/创建 写入，均走 UTF-8
                if (mode == "append" && File.Exists(path2))
                    File.AppendAllText(path2, content, System.Text.Encoding.UTF8);
                else
                    File.WriteAllText(path2, content, System.Text.Encoding.UTF8);
            }
            // Drops cached fs_read results so that a read right after this write returns the new
            // content.
            ToolResultCache.Shared.Invalidate("fs_read");

            // 登记"本会话真写过"：之后再覆盖它就不需要 read 校验。
            WriteLedger.Record(path2, "fs_write");

            // The size is measured after the write. For an append it is the total file size, not
            // the number of bytes appended.
            var size = new FileInfo(path2).Length;
            Services.Features.WorkspaceService.ScheduleSummaryUpdate();
            // Example: an append to a file that did not exist has existedBefore false, so the
            // reply says "已创建" rather than "已追加到".
            string verb = mode == "append" && existedBefore ? "已追加到" : (existedBefore ? "已覆盖写入" : "已创建");
            // 非追加写入时，把新旧内容的行数增减总结回反馈，便于判断这次写入是否整块抹掉了旧内容。
            string diffNote = mode == "append" ? "" : "\n" + BuildDiffSummary(oldText, content);
            // The snapshot suffix appears only when SnapshotIfVersioned returned a version number,
            // meaning the file existed and falls under version management.
            return $"{verb}：{path2}（{FileSystemReadTools.FormatSize(size)}）{diffNote}"
                + (overwriteSnapshotVersion != null ? $"\n(写前快照 v{overwriteSnapshotVersion}，fs_versions 可回滚)" : "");
        }
        catch (Exception ex) { return "写入失败：" + ex.Message; }
    }

    /// <summary>把"旧版本内容 → 新版本内容"总结成一行增删行数统计。用于 fs_write 覆盖时的反馈。
    /// 不做逐行 diff 级的精细定位（那是 fs_versions diff 的活），只报净增减行数，
    /// 以及"新版里有而旧版里没有的行数 / 旧版里有而新版里没有的行数"。</summary>
    private static string BuildDiffSummary(string? oldText, string newText)
    {
        // CRLF is normalised to LF first, so a change of line endings alone does not count as
        // changed lines. Text ending in a newline yields a trailing empty element, so "a\nb\n"
        // counts as 3 lines.
        var newLines = (newText ?? "").Replace("\r\n", "\n").Split('\n');
        // When the old content is unknown, every new line is reported as added. Empty new content
        // still counts as 1 line, because splitting "" yields one empty element.
        if (oldText == null) return $"新增 {newLines.Length} 行";

        var oldLines = oldText.Replace("\r\n", "\n").Split('\n');
        // Added and removed counts test set membership, not position. Reordering lines reports
        // +0/-0, and each duplicate copy of a missing line is counted separately.
        var oldSet = new HashSet<string>(oldLines, StringComparer.Ordinal);
        var newSet = new HashSet<string>(newLines, StringComparer.Ordinal);
        int added = newLines.Count(l => !oldSet.Contains(l));
        int removed = oldLines.Count(l => !newSet.Contains(l));
        // Example: old "a\nb\nc" and new "a\nc\nd\ne" give 3 → 4 lines and a net +1. d and e are
        // absent from the old set, so +2. b is absent from the new set, so -1.
        int delta = newLines.Length - oldLines.Length;
        return $"行数 {oldLines.Length} → {newLines.Length}（净 {(delta >= 0 ? "+" : "")}{delta} 行；非重复行 +{added} / -{removed}）";
    }

    /// <summary>
    /// Produces one worksheet named Sheet1. Each non-blank line becomes a row, and each
    /// comma-separated field becomes a trimmed cell typed as a string, so numbers are stored as
    /// text. Commas are not treated specially inside quotes.
    /// </summary>
    private static void ConvertCsvToXlsx(string path, string csv)
    {
        using var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var wbPart = doc.AddWorkbookPart();
        wbPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
        var wsPart = wbPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
        var sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
        foreach (var line in csv.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            // Blank lines are dropped rather than kept as empty rows. For example, "a,b\n\nc"
            // gives two rows.
            if (string.IsNullOrWhiteSpace(l)) continue;
            var row = new DocumentFormat.OpenXml.Spreadsheet.Row();
            foreach (var cell in l.Split(','))
            {
                var c = new DocumentFormat.OpenXml.Spreadsheet.Cell();
                c.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String;
                c.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(cell.Trim());
                row.AppendChild(c);
            }
            sheetData.AppendChild(row);
        }
        wsPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);
        // The workbook needs a Sheets entry whose Id is the worksheet part's relationship id.
        // Without it, the sheet data written above would not appear as a sheet.
        wbPart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets())
            .AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheet()
            {
                Id = wbPart.GetIdOfPart(wsPart),
                SheetId = 1,
                Name = "Sheet1"
            });
    }

    /// <summary>移动/重命名文件或目录。目标是近期交付物、或源是 .bak 时弹确认卡让用户选覆盖/另存为/取消，用户取消则不执行。</summary>
    private static async Task<string> HandleMove(Dictionary<string, JsonElement> args)
    {
        // Missing or blank source and dest arguments are rejected before any path resolution takes
        // place.
        var srcOrig = ChatAgentToolService.GetStr(args, "source");
        var destOrig = ChatAgentToolService.GetStr(args, "dest");
        if (string.IsNullOrWhiteSpace(srcOrig)) return ChatAgentToolService.ToolError("source 不能为空");
        if (string.IsNullOrWhiteSpace(destOrig)) return ChatAgentToolService.ToolError("dest 不能为空");

        // fs_mv 只允许工作区内移动（绑定项目/临时归属/_temp）。
        var src = FileSystemReadTools.ResolvePathFullAccess(srcOrig);
        var dest = FileSystemReadTools.ResolvePathFullAccess(destOrig);
        if (src == null || dest == null)
            return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
        // The source must exist before the guard or the confirmation card runs. The NOT_FOUND text
        // is returned as a plain result, not wrapped as a tool error.
        if (!File.Exists(src) && !Directory.Exists(src)) return FsErrorCodes.Wrap("NOT_FOUND", $"源路径不存在: {srcOrig}");
        // Only the destination location goes through ProjectWriteGuard. The source is checked only
        // for resolvability and existence.
        var gate = ProjectWriteGuard.Check(dest, "fs_mv");
        if (gate != null) return ChatAgentToolService.ToolError(gate);

        // 目标是近期交付物或源是 .bak 时先弹确认卡，用户可选"覆盖"/"另存为"/"取消"；用户取消则不动。
        var move = await OverwriteGuard.OverwriteAsync("fs_mv", src, dest);
        if (move.Outcome == OverwriteGuard.Outcome.Cancelled)
            return ChatAgentToolService.ToolError(move.Message);
        dest = move.Dest; // "另存为" 时换成用户给的新路径

        try
        {
            var dir = Path.GetDirectoryName(dest);
            if (dir != null) Directory.CreateDirectory(dir);
            string extra = "";
            // 源与目标是同一路径时，目标就是源本身，不能先删。
            var samePath = IsSamePath(src, dest);
            if (Directory.Exists(src))
            {
                // 源是目录：Directory.Move 不能直接覆盖已存在的目标，先删掉目标再整体移过来。
                // 目录型移动不存快照。
                if (Directory.Exists(dest) && !samePath) Directory.Delete(dest, true);
                Directory.Move(src, dest);
            }
            else
            {
                // 目标本来就存在时，先给目标存一份快照再覆盖，误覆盖的文件可用 fs_versions restore 找回。
                int? preOverwriteVersion = File.Exists(dest) ? FileVersionStore.SnapshotIfVersioned(dest, "fs_mv_overwrite") : null;
                // The target snapshot is taken first. The target is then deleted only when it is a
                // different path, because File.Move will not replace an existing file.
                if (File.Exists(dest) && !samePath) File.Delete(dest);
                File.Move(src, dest);
                if (preOverwriteVersion != null) extra = "\n被覆盖的原件已存为 v" + preOverwriteVersion + "，用 fs_versions action=restore 传 version=" + preOverwriteVersion + " 可找回";
            }
            // Only the destination is recorded. For a directory move this is the directory path
            // itself, not each file inside it.
            WriteLedger.Record(dest, "fs_mv");
            ToolResultCache.Shared.Invalidate("fs_read");
            Services.Features.WorkspaceService.ScheduleSummaryUpdate();
            // The keep-both note tells the caller that the result lives under a different name
            // from the one requested.
            return $"已移动：{src} -> {dest}" + (move.Outcome == OverwriteGuard.Outcome.KeepBoth ? "（用户要求不覆盖原目标，改存到了这个新名字）" : "") + extra;
        }
        catch (Exception ex) { return "移动失败：" + ex.Message; }
    }

    /// <summary>批量移动：把逗号分隔的多个源（文件或目录）移进同一个目标目录，目标目录里已存在的会被覆盖。
    /// 单个条目失败不整体回滚。
    ///
    /// 先扫一遍哪些目标会覆盖近期交付物，有则用<see cref="OverwriteGuard.AskBatchAsync"/>弹一次确认卡
    /// （"全部移动（冲突目标被覆盖）" / "跳过冲突项（其余照常移动）"）：取消→整体不动；选跳过→冲突目标
    /// 保持原位、其余照常移动；选全部移动→冲突目标照常被覆盖（受版本管理的文件覆盖前存快照）。</summary>
    private static async Task<string> HandleMoveBatch(Dictionary<string, JsonElement> args)
    {
        // Files and directories are moved into dest_dir under their own names. Items are processed
        // independently, so a failure part-way leaves earlier items already moved.
        var sourcesStr = ChatAgentToolService.GetStr(args, "sources");
        var destDir = ChatAgentToolService.GetStr(args, "dest_dir");
        if (string.IsNullOrWhiteSpace(sourcesStr)) return ChatAgentToolService.ToolError("sources 不能为空");
        if (string.IsNullOrWhiteSpace(destDir)) return ChatAgentToolService.ToolError("dest_dir 不能为空");
        // An unresolvable destination is rejected here with a plain message rather than the
        // PATH_OUTSIDE_WORKSPACE code.
        var destDirFull = FileSystemReadTools.ResolvePathFullAccess(destDir);
        if (destDirFull == null) return ChatAgentToolService.ToolError("目标路径不合法");
        // Entries are split on commas and trimmed, and blanks are dropped. For example, "a.md,
        // ,b.md" yields two sources.
        var sources = sourcesStr.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (sources.Count == 0) return ChatAgentToolService.ToolError("sources 列表为空");
        var gate = ProjectWriteGuard.Check(destDirFull, "fs_mv_batch");
        if (gate != null) return ChatAgentToolService.ToolError(gate);
        // The target directory is created before scanning and before any prompt, so it exists even
        // if the user cancels or every item fails.
        Directory.CreateDirectory(destDirFull);

        // 先扫一遍，预建好每条的 src/fullDest/是否冲突。
        var items = new List<(string Src, string FullDest, bool OverwritesRecentDeliverable)>();
        var errors = new List<string>();
        // Invalid or missing sources are recorded in errors and left out of items. The "ok/total"
        // figure in the reply therefore counts only sources that resolved and existed.
        foreach (var s in sources)
        {
            var sr = FileSystemReadTools.ResolvePathFullAccess(s);
            if (sr == null) { errors.Add($"{s}: 路径不合法"); continue; }
            if (!File.Exists(sr) && !Directory.Exists(sr)) { errors.Add($"{s}: 不存在"); continue; }
            var full = Path.Combine(destDirFull, Path.GetFileName(sr));
            // A target counts as a conflict only when it exists and WriteLedger reports a recent
            // write to it. Older existing targets are overwritten without any prompt.
            bool conflict = (File.Exists(full) || Directory.Exists(full)) && WriteLedger.IsRecentWrite(full); // 近期写过的目标算交付物
            items.Add((sr, full, conflict));
        }

        var skippedConflicts = false;

        // All conflicts are gathered so that one card covers the whole batch, instead of asking
        // once per item.
        var conflictFulls = items.Where(i => i.OverwritesRecentDeliverable).Select(i => i.FullDest).ToList();
        if (conflictFulls.Count > 0)
        {
            // At most 8 names are previewed. For example, with 11 conflicts, 8 are listed and the
            // line "另有 3 个" covers the rest.
            var preview = string.Join("\n", conflictFulls.Take(8).Select(p => $"- `{Path.GetFileName(p)}`"));
            var q = $"批量移动里有 {conflictFulls.Count} 个目标已存在且是近期交付物，移动会连内容一起替换掉：\n{preview}"
                    + (conflictFulls.Count > 8 ? $"\n- …另有 {conflictFulls.Count - 8} 个" : "") + "\n请选择：";
            var batchAnswer = await OverwriteGuard.AskBatchAsync("fs_mv_batch", q,
                new[] { "全部移动（冲突目标被覆盖）", "跳过冲突项（其余照常移动）" }, conflictFulls[0]);
            if (batchAnswer.Cancelled)
                return ChatAgentToolService.ToolError(batchAnswer.Message);
            // Skip true means conflicting items are left in place and every other item is still
            // moved.
            skippedConflicts = batchAnswer.Skip;
        }

        int ok = 0, skipped = 0;
        foreach (var item in items)
        {
            var sr = item.Src;
            var full = item.FullDest;
            // Skipped items are not counted in ok. Five items with two skipped and the rest
            // succeeding report "3/5".
            if (item.OverwritesRecentDeliverable && skippedConflicts) { skipped++; continue; }
            try
            {
                // A source already at its target path counts as moved without touching the disk.
                if (IsSamePath(sr, full)) { ok++; continue; }
                if (Directory.Exists(sr))
                {
                    // For a directory source, an existing target directory is deleted recursively
                    // without a snapshot, whether or not it was a conflict.
                    if (Directory.Exists(full)) Directory.Delete(full, true);
                    Directory.Move(sr, full);
                }
                else
                {
                    // Existing file targets are snapshotted when versioned, but the version number
                    // is not kept, so the reply does not mention it. File.Delete does not throw
                    // for a missing path, so new targets pass through.
                    if (File.Exists(full))
                        FileVersionStore.SnapshotIfVersioned(full, "fs_mv_batch_overwrite");
                    File.Delete(full);
                    File.Move(sr, full);
                }
                // 迁过去的交付物仍算本会话的（对它再操作时不该弹确认卡）。
                WriteLedger.Record(full, "fs_mv_batch");
                ok++;
            }
            catch (Exception ex) { errors.Add($"{sr}: {ex.Message}"); }
        }
        // Caches are invalidated and a summary update is scheduled once after the loop, even when
        // nothing was moved.
        ToolResultCache.Shared.Invalidate("fs_read");
        Services.Features.WorkspaceService.ScheduleSummaryUpdate();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"批量移动: {ok}/{items.Count} -> `{destDir}`");
        if (skipped > 0) sb.AppendLine($"按用户选择跳过 {skipped} 个会覆盖近期交付物的条目（这些文件保持原位、未被改动）");
        if (errors.Count > 0)
        {
            sb.AppendLine();
            // At most five error lines are listed, followed by a count of the rest.
            foreach (var err in errors.Take(5)) sb.AppendLine($"- {err}");
            if (errors.Count > 5) sb.AppendLine($"- ...及其他 {errors.Count - 5} 个错误");
        }
        return sb.ToString();
    }

    /// <summary>
    /// 复制文件或目录。目标近期被写过（交付物）或源是 .bak 时弹确认卡，用户取消则不动。
    /// 覆盖已有文件前会存文件版本快照；目录复制只给前 MaxOverwriteSnapshotsPerTree 个将被覆盖的文件做快照。
    /// </summary>
    private static async Task<string> HandleCopy(Dictionary<string, JsonElement> args)
    {
        // Missing or blank source and dest arguments are rejected before resolution.
        var srcOrig = ChatAgentToolService.GetStr(args, "source");
        var dstOrig = ChatAgentToolService.GetStr(args, "dest");
        if (string.IsNullOrWhiteSpace(srcOrig)) return ChatAgentToolService.ToolError("source 不能为空");
        if (string.IsNullOrWhiteSpace(dstOrig)) return ChatAgentToolService.ToolError("dest 不能为空");

        // fs_cp 只允许工作区内复制（绑定项目/临时归属/_temp）。
        var src = FileSystemReadTools.ResolvePathFullAccess(srcOrig);
        var dst = FileSystemReadTools.ResolvePathFullAccess(dstOrig);
        if (src == null || dst == null)
            return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
        if (!File.Exists(src) && !Directory.Exists(src)) return FsErrorCodes.Wrap("NOT_FOUND", $"源路径不存在: {srcOrig}");
        var gate = ProjectWriteGuard.Check(dst, "fs_cp");
        if (gate != null) return ChatAgentToolService.ToolError(gate);

        // The null-forgiving operators are safe here because both paths were null-checked above.
        // The guard may prompt the user and return a replacement destination.
        var copyGuard = await OverwriteGuard.OverwriteAsync("fs_cp", src!, dst!);
        if (copyGuard.Outcome == OverwriteGuard.Outcome.Cancelled)
            return ChatAgentToolService.ToolError(copyGuard.Message);
        // From here on, dst is the path chosen through the guard, which may differ from the
        // requested one when the user picked keep-both.
        dst = copyGuard.Dest;

        try
        {
            var dir = Path.GetDirectoryName(dst!);
            if (dir != null) Directory.CreateDirectory(dir);
            List<string>? skippedTargets = null;
            string snapNote = "";
            // Directory copy: the destination tree is merged into, not replaced. Files present
            // only in the destination are kept.
            if (Directory.Exists(src!))
            {
                // 先列出目标树里"会被覆盖的近期交付物"，有则用<see cref="OverwriteGuard.AskBatchAsync"/>确认一次
                // （"全部覆盖" / "跳过这些文件"，后者把这些目标从本次复制里排除——不写、不快照）。
                var victims = Directory.GetFiles(src!, "*", SearchOption.AllDirectories)
                    .Select(f => Path.Combine(dst!, Path.GetRelativePath(src!, f)))
                    .Where(t => File.Exists(t) && WriteLedger.IsRecentWrite(t))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // skipVictims stays false when there are no victims, so the normal path copies
                // every file.
                bool skipVictims = false;
                // Victims are every source file's mirrored target that already exists and was
                // written recently, compared without regard to case. The user is asked once for
                // all of them.
                if (victims.Count > 0 && Directory.Exists(dst!))
                {
                    var preview = string.Join("\n", victims.Take(8).Select(v => $"- `{Path.GetRelativePath(dst!, v)}`"));
                    var q = $"复制目录会把 {victims.Count} 个已存在的近期交付物替换掉：\n{preview}"
                            + (victims.Count > 8 ? $"\n- …另有 {victims.Count - 8} 个" : "") + "\n请选择：";
                    var batchAnswer = await OverwriteGuard.AskBatchAsync("fs_cp", q,
                        new[] { "全部覆盖", "跳过这些文件（其余照常复制）" }, victims[0]);
                    if (batchAnswer.Cancelled)
                        return ChatAgentToolService.ToolError(batchAnswer.Message);
                    skipVictims = batchAnswer.Skip;
                }

                // 每次复制最多给这一份数量的"将被覆盖的已有文件"落一份版本快照，见 MaxOverwriteSnapshotsPerTree 的注释
                int snapBudget = MaxOverwriteSnapshotsPerTree;
                // The budget starts at MaxOverwriteSnapshotsPerTree and is passed by ref, so
                // subdirectories draw from the same count. The skip set uses the same
                // case-insensitive comparison as the victims list.
                var snapshotted = CopyDirectory(src!, dst!, skipVictims ? new HashSet<string>(victims, StringComparer.OrdinalIgnoreCase) : null, ref snapBudget);
                // Skipped targets are kept so the reply can name them.
                if (skipVictims) skippedTargets = victims;
                // snapshotted counts only snapshots that returned a version. It can be lower than
                // the number of budget slots used.
                if (snapshotted > 0) snapNote = $"\n覆盖前已给 {snapshotted} 个已存在的文件存了版本快照，误覆盖可用 fs_versions action=restore 找回";
            }
            else
            {
                // 复制单文件时，如果目标已存在就先给目标存一份快照再覆盖（和 fs_write/fs_merge 同一口径）。
                // 不在版本管理范围内的文件 SnapshotIfVersioned 返回 null，静默跳过。
                int? preOverwriteVersion = File.Exists(dst!) ? FileVersionStore.SnapshotIfVersioned(dst!, "fs_cp_overwrite") : null;
                // overwrite: true replaces an existing target. Its snapshot, if any, was taken
                // just before this call.
                File.Copy(src!, dst!, overwrite: true);
                // File.Copy 会携带源文件属性：源是只读文件时副本也会只读，后续写入会失败，这里清掉副本的只读属性。
                var fiDst = new FileInfo(dst!);
                // The read-only flag is cleared so that later fs_write or fs_edit calls on the
                // copy can succeed.
                if (fiDst.Exists && fiDst.IsReadOnly) fiDst.IsReadOnly = false;
                if (preOverwriteVersion != null) snapNote = "\n被覆盖的原件已存为 v" + preOverwriteVersion + "，用 fs_versions action=restore 传 version=" + preOverwriteVersion + " 可找回";
            }
            // Cached fs_read results are dropped once after either branch, so reads see the copied
            // content.
            ToolResultCache.Shared.Invalidate("fs_read");
            // 复制出来的副本也算本会话写过的。
            WriteLedger.Record(dst!, "fs_cp");
            Services.Features.WorkspaceService.ScheduleSummaryUpdate();
            // The reply lists up to 8 skipped names, then the total, then any snapshot note.
            return $"已复制：{src} -> {dst}"
                + (copyGuard.Outcome == OverwriteGuard.Outcome.KeepBoth ? "（用户要求不覆盖原目标，副本存到了这个新名字）" : "")
                + (skippedTargets != null && skippedTargets.Count > 0
                    ? $"\n按用户选择跳过 {skippedTargets.Count} 个已存在的近期交付物（它们保持原样）：" + string.Join(", ", skippedTargets.Take(8).Select(v => "`" + Path.GetFileName(v) + "`")) + (skippedTargets.Count > 8 ? $" 等共 {skippedTargets.Count} 个" : "")
                    : "")
                + snapNote;
        }
        catch (Exception ex) { return "复制失败：" + ex.Message; }
    }

    /// <summary>删除文件或空目录。删近期交付物时先弹确认卡，用户取消则不删除。</summary>
    private static async Task<string> HandleDelete(Dictionary<string, JsonElement> args)
    {
        // A missing or blank filepath is rejected before any resolution.
        var pathOrig = ChatAgentToolService.GetStr(args, "filepath");
        if (string.IsNullOrWhiteSpace(pathOrig)) return ChatAgentToolService.ToolError("filepath 不能为空");

        // 走 ResolvePathFullAccess（和 fs_read/list_dir 同一口径）做路径归一化，防止 ".." 跳出工作目录。
        var path = FileSystemReadTools.ResolvePathFullAccess(pathOrig);
        if (path == null)
            return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
        // 再拦一层系统敏感路径（盘符根/系统目录/系统关键文件/应用自身目录），放在确认卡等业务逻辑之前。
        if (IsProtectedPath(path))
            return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PERMISSION_DENIED", "拒绝删除盘根/系统目录/系统关键文件/应用自身目录: " + path));
        // The protection check runs before the existence check. A protected path is therefore
        // refused even if nothing exists there.
        if (!File.Exists(path) && !Directory.Exists(path)) return FsErrorCodes.Wrap("NOT_FOUND", "路径不存在: " + pathOrig);

        // 近期交付物删前弹确认卡；用户取消则不删。
        var del = await OverwriteGuard.DeleteAsync("fs_delete", path);
        // The guard prompts only for recent deliverables. A cancellation returns without touching
        // the disk.
        if (del.Outcome == OverwriteGuard.Outcome.Cancelled)
            return ChatAgentToolService.ToolError(del.Message);

        try
        {
            if (Directory.Exists(path))
            {
                // 目录：非空目录只有 FullAccess 会话允许递归删除。
                bool hasEntries = Directory.GetFileSystemEntries(path).Length > 0;
                // When no permission policy is set, the level defaults to ReadOnly, so non-empty
                // directories cannot be deleted.
                bool adminLevel = (ChatAgentToolService.CurrentPermissionPolicy?.CurrentLevel ?? AcademicPaperAssistant.Models.PermissionLevel.ReadOnly) >= AcademicPaperAssistant.Models.PermissionLevel.FullAccess;
                if (hasEntries && !adminLevel)
                    return ChatAgentToolService.ToolError("目录非空，只有 FullAccess 会话允许递归删除。\n目录: " + path);
                // An empty directory is deleted non-recursively. Recursive deletion happens only
                // after the FullAccess check passed.
                Directory.Delete(path, recursive: hasEntries);
            }
            else
            {
                // 受版本管理的文件删除前先落一份版本快照，误删后可用 fs_versions restore 写回。
                // 非版本管理类型 SnapshotIfVersioned → null，照常直接删。
                int? snapVersion = FileVersionStore.SnapshotIfVersioned(path, "fs_delete");
                // The snapshot is taken before deletion, so the content survives as a version.
                File.Delete(path);
                // A versioned delete returns early with the version number. An unversioned one
                // falls through to the plain reply below.
                if (snapVersion != null)
                {
                    ToolResultCache.Shared.Invalidate("fs_read");
                    Services.Features.WorkspaceService.ScheduleSummaryUpdate();
                    return $"已删除：{path}\n原件已存为 v{snapVersion}，反悔可用 fs_versions action=restore 传 version={snapVersion} 找回（文件不存在时也能写回）";
                }
            }
            ToolResultCache.Shared.Invalidate("fs_read");
            Services.Features.WorkspaceService.ScheduleSummaryUpdate();
            return $"已删除：{path}";
        }
        catch (Exception ex) { return "删除失败：" + ex.Message; }
    }

    /// <summary>创建目录。未绑定项目时禁止在工作区根新建顶层目录（需先绑定项目或设置临时归属）。</summary>
    private static string HandleMkdir(Dictionary<string, JsonElement> args)
    {
        // A missing or blank path is rejected before resolution.
        var pathOrig = ChatAgentToolService.GetStr(args, "path");
        if (string.IsNullOrWhiteSpace(pathOrig)) return ChatAgentToolService.ToolError("path 不能为空");

        var path = FileSystemReadTools.ResolvePathFullAccess(pathOrig);
        if (path == null)
            return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
        // 是否允许在此处建目录由 ProjectWriteGuard 判定。
        var gate = ProjectWriteGuard.Check(path, "fs_mkdir");
        if (gate != null) return ChatAgentToolService.ToolError(gate);

        try
        {
            // CreateDirectory succeeds for an existing directory, so repeating the call still
            // reports success. Intermediate directories are created too.
            Directory.CreateDirectory(path);
            Services.Features.WorkspaceService.ScheduleSummaryUpdate();
            return $"已创建目录：{path}";
        }
        catch (Exception ex) { return "创建目录失败：" + ex.Message; }
    }

    /// <summary>设置本会话临时写入归属目录。未绑定项目且用户选择临时归属时调用（约定 _temp/ 下）。
    /// 路径必须在工作区内（且在 _temp 下）。</summary>
    private static string HandleSetTempBase(Dictionary<string, JsonElement> args)
    {
        // A missing or blank path is rejected before any checks.
        var pathOrig = ChatAgentToolService.GetStr(args, "path");
        if (string.IsNullOrWhiteSpace(pathOrig)) return ChatAgentToolService.ToolError("path 不能为空");
        // Only workspace-relative paths are accepted. A rooted path is refused even if it lies
        // inside the workspace.
        if (Path.IsPathRooted(pathOrig))
            return ChatAgentToolService.ToolError("临时归属目录必须是工作区内的相对路径（约定 _temp/ 下）");

        // The root is normalised so that the prefix comparison below uses the same form as the
        // combined target.
        var workspaceRoot = Path.GetFullPath(Services.Features.WorkspaceService.GetWorkspaceDir());
        string target;
        // GetFullPath collapses "..". For example, "_temp/../notes" becomes root\notes, which then
        // fails the _temp check.
        try { target = Path.GetFullPath(Path.Combine(workspaceRoot, pathOrig)); }
        catch { return ChatAgentToolService.ToolError("路径不合法"); }
        // Requiring the separator after the root rejects the root itself and sibling folders whose
        // names merely begin with the root's name.
        if (!target.StartsWith(workspaceRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return ChatAgentToolService.ToolError("临时归属目录不得越出工作区");
        var rel = Path.GetRelativePath(workspaceRoot, target);
        // Example: "_temp/20261124_x" gives a relative path starting with "_temp", which is
        // accepted. "drafts/x" is refused.
        if (!rel.StartsWith("_temp", StringComparison.OrdinalIgnoreCase))
            return ChatAgentToolService.ToolError("临时归属目录必须位于 _temp/ 下（如 _temp/20261124_a1b2c3d4）");

        try
        {
            // The directory is created before it is recorded, so the stored base always exists at
            // the time it is set.
            Directory.CreateDirectory(target);
            // 按当前会话 Id 记下临时归属目录。
            Services.Features.WorkspaceService.SetSessionTempWriteBase(Infrastructure.SessionContext.CurrentSessionId, target);
            // The confirmation text repeats the absolute path now used as this session's base for
            // relative paths.
            return $"✅ 本会话临时写入归属已设为 {target}。相对路径读写将以此目录为基准；绑定正式项目后自动失效。";
        }
        catch (Exception ex) { return "设置临时归属失败：" + ex.Message; }
    }

    /// <summary>
    /// Replaces old_string with new_string in a text file, reading and writing it as UTF-8. By
    /// default exactly one occurrence must match. replace_all=true permits several. Nothing is
    /// written when the match count rules fail.
    /// </summary>
    private static string HandleEdit(Dictionary<string, JsonElement> args)
    {
        var pathOrig = ChatAgentToolService.GetStr(args, "filepath");
        var oldStr = ChatAgentToolService.GetStr(args, "old_string");
        var newStr = ChatAgentToolService.GetStr(args, "new_string");
        // 多处匹配时可显式传 replace_all=true 全部替换，默认仍要求唯一匹配
        var replaceAll = string.Equals(ChatAgentToolService.GetStr(args, "replace_all"), "true", StringComparison.OrdinalIgnoreCase);
        // new_string may be absent. string.Replace treats a null replacement as empty, so the
        // matched text is deleted.
        if (string.IsNullOrWhiteSpace(pathOrig)) return ChatAgentToolService.ToolError("filepath 不能为空");
        // A whitespace-only old_string is also rejected, so indentation-only edits must include
        // some visible text.
        if (string.IsNullOrWhiteSpace(oldStr)) return ChatAgentToolService.ToolError("old_string 不能为空");

        // 统一走 ResolvePathFullAccess 做路径归一化（含 ".." 清理）。
        var path = FileSystemReadTools.ResolvePathFullAccess(pathOrig);
        if (path == null)
            return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
        // Only .docx, .xlsx and .pdf are refused. Every other extension is read as UTF-8 text.
        var ext = Path.GetExtension(path).ToLower();
        if (ext == ".docx" || ext == ".xlsx" || ext == ".pdf")
            return ChatAgentToolService.ToolError("fs_edit 不支持二进制格式文件（.docx/.xlsx/.pdf），请使用 fs_write 整体覆写");
        if (!File.Exists(path)) return FsErrorCodes.Wrap("NOT_FOUND", "文件不存在: " + pathOrig);

        try
        {
            // The whole file is read into memory. The same content string is used for counting and
            // for replacing, so they agree.
            var content = File.ReadAllText(path, Encoding.UTF8);
            // 先数一遍匹配次数。未匹配时把匹配处附近的实际原文一起返回，便于重新构造 old_string。
            int matchCount = 0, sIdx = 0;
            // The count is of non-overlapping matches, because the search resumes after each hit.
            // For example, "aa" in "aaa" counts as 1.
            while ((sIdx = content.IndexOf(oldStr, sIdx, StringComparison.Ordinal)) >= 0) { matchCount++; sIdx += oldStr.Length; }
            if (matchCount == 0)
            {
                // The echoed old_string is capped at 80 characters plus "..." to keep the error
                // short.
                var oldShort = oldStr.Length > 80 ? oldStr.Substring(0, 80) + "..." : oldStr;
                // 尝试找 oldStr 的前20字符作为弱锚点，返回附近的实际原文
                var anchor = oldStr.Length > 20 ? oldStr.Substring(0, 20) : oldStr;
                int anchorIdx = content.IndexOf(anchor, StringComparison.Ordinal);
                if (anchorIdx >= 0)
                {
                    // The window starts 30 characters before the anchor and spans at most 120.
                    // Anchor offset 100 gives characters 100 to 189; offset 10 gives 0 to 119.
                    int ctxStart = Math.Max(0, anchorIdx - 30);
                    int ctxLen = Math.Min(120, content.Length - ctxStart);
                    // Control characters are escaped so that whitespace differences show up in the
                    // message.
                    var context = content.Substring(ctxStart, ctxLen)
                        .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
                    return ChatAgentToolService.ToolError($"未找到完整匹配。old_string前20字符'{anchor}'在文件中偏移{anchorIdx}处出现，附近原文(\\r\\n\\t已转义):\n" +
                        $"...{context}...\n" +
                        $"提示: old_string必须和文件中完全一致(含空白字符)，请用fs_read确认原文后重试");
                }
                return ChatAgentToolService.ToolError($"未找到匹配的 old_string。文件中也未发现其前20字符'{anchor}'。\n" +
                    $"要去掉的内容: {oldShort}\n" +
                    $"提示: 请用fs_read确认文件原文后重新构造old_string");
            }
            // Several matches without replace_all are refused, and the file is left untouched.
            if (matchCount > 1 && !replaceAll)
                return ChatAgentToolService.ToolError($"old_string 匹配了 {matchCount} 处，必须唯一匹配。请包含更多上下文使其唯一，或传 replace_all=true 替换全部 {matchCount} 处");
            // 重写文件前先落一份版本快照，不在版本管理范围内的文件静默跳过。
            int? editSnapVersion = FileVersionStore.SnapshotIfVersioned(path, "fs_edit");
            // With exactly one match, Replace changes only that occurrence. With replace_all,
            // every counted match is replaced. Writing with Encoding.UTF8 emits a byte-order mark.
            File.WriteAllText(path, replaceAll ? content.Replace(oldStr, newStr) : content.Replace(oldStr, newStr), Encoding.UTF8);
            ToolResultCache.Shared.Invalidate("fs_read");
            WriteLedger.Record(path, "fs_edit");
            Services.Features.WorkspaceService.ScheduleSummaryUpdate();
            // With replace_all the reply includes the number of replacements, followed by the
            // snapshot version when one was taken.
            return (replaceAll ? $"已替换 {matchCount} 处：{path}" : "已替换：" + path)
                + (editSnapVersion != null ? $"\n(写前快照 v{editSnapVersion}，fs_versions 可回滚)" : "");
        }
        catch (Exception ex) { return "编辑失败：" + ex.Message; }
    }

    /// <summary>
    /// Concatenates UTF-8 text files in list order into one target, placing a separator between
    /// them. All sources are read before the target is written.
    /// </summary>
    private static string HandleMerge(Dictionary<string, JsonElement> args)
    {
        var sourceFiles = ChatAgentToolService.GetStr(args, "source_files");
        var targetFile = ChatAgentToolService.GetStr(args, "target_file");
        var separator = ChatAgentToolService.GetStr(args, "separator");
        // The default separator is a blank line, a "---" rule, and another blank line.
        if (string.IsNullOrWhiteSpace(separator)) separator = "\n\n---\n\n";
        if (string.IsNullOrWhiteSpace(sourceFiles)) return ChatAgentToolService.ToolError("source_files 不能为空（逗号分隔）");
        if (string.IsNullOrWhiteSpace(targetFile)) return ChatAgentToolService.ToolError("target_file 不能为空");

        // 目标路径统一走 ResolvePathFullAccess 归一化（含 ".." 清理）。同 fs_delete/fs_edit。
        var targetPath = FileSystemReadTools.ResolvePathFullAccess(targetFile);
        // An unresolvable target is rejected here with a plain message rather than an error code.
        if (targetPath == null)
            return ChatAgentToolService.ToolError("目标路径不合法");
        var targetFile2 = targetPath;
        var targetPath2 = targetPath;
        // Only the target goes through ProjectWriteGuard. Sources are merely resolved and checked
        // for existence.
        var gate = ProjectWriteGuard.Check(targetPath, "fs_merge");
        if (gate != null) return ChatAgentToolService.ToolError(gate);
        var ext = Path.GetExtension(targetFile2).ToLower();
        if (ext == ".docx" || ext == ".xlsx" || ext == ".pdf")
            return ChatAgentToolService.ToolError("fs_merge 不支持二进制格式，仅支持文本文件");

        // Entries are split on commas and trimmed, and blanks are dropped. For example,
        // "a.md,,b.md" yields two files.
        var files = sourceFiles.Split(',', StringSplitOptions.None).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (files.Count == 0) return ChatAgentToolService.ToolError("source_files 列表为空");

        try
        {
            var sb = new StringBuilder();
            // The first invalid or missing source aborts the merge before the target is written,
            // so the target keeps its previous content.
            foreach (var srcOrig in files)
            {
                // 同 ResolvePathFullAccess，统一做路径归一化
                var src = FileSystemReadTools.ResolvePathFullAccess(srcOrig);
                if (src == null) return ChatAgentToolService.ToolError("源路径不合法: " + srcOrig);
                if (!File.Exists(src)) return "源文件不存在: " + srcOrig;
                // Because all sources are read into memory first, the target may also appear among
                // the sources without being truncated before it is read.
                sb.Append(File.ReadAllText(src, Encoding.UTF8));
                // The separator follows each source whose path string differs from the final list
                // entry, so the merged text does not end with a separator.
                if (srcOrig != files.Last()) sb.Append(separator);
            }

            var dir = Path.GetDirectoryName(targetPath2);
            if (dir != null) Directory.CreateDirectory(dir);
            // 目标文件本身已存在时先拍一份版本快照再覆盖（目标不存在就照常直接创建，不必快照）
            int? mergeSnapVersion = File.Exists(targetPath2) ? FileVersionStore.SnapshotIfVersioned(targetPath2, "fs_merge") : null;
            // The merged text replaces the target completely. The snapshot on the preceding line
            // is taken only if the target already existed.
            File.WriteAllText(targetPath2, sb.ToString(), Encoding.UTF8);
            ToolResultCache.Shared.Invalidate("fs_read");
            WriteLedger.Record(targetPath2, "fs_merge");
            var fi = new FileInfo(targetPath2);
            Services.Features.WorkspaceService.ScheduleSummaryUpdate();
            // The reply names the resolved target path and the size of the written file.
            return $"已合并 {files.Count} 个文件到 {targetFile2}（{FileSystemReadTools.FormatSize(fi.Length)}）"
                + (mergeSnapVersion != null ? $"\n(写前快照 v{mergeSnapVersion}，fs_versions 可回滚)" : "");
        }
        catch (Exception ex) { return "合并失败：" + ex.Message; }
    }

    /// <summary>文件版本管理（文本+图片）。
    /// action=list(默认)列出该文件的快照；diff 对比两份快照（或当前文件）的增删改行统计；
    /// restore 回滚到某版本。文件已经被删掉时，restore 会把快照原样写回指定路径。</summary>
    private static string HandleVersions(Dictionary<string, JsonElement> args)
    {
        // A missing or blank filepath is rejected before any other argument is read.
        var pathOrig = ChatAgentToolService.GetStr(args, "filepath");
        if (string.IsNullOrWhiteSpace(pathOrig)) return ChatAgentToolService.ToolError("filepath 不能为空");
        // action is trimmed and lowercased, so "Restore " selects restore. A missing action means
        // list.
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "list").Trim().ToLowerInvariant();

        var path = FileSystemReadTools.ResolvePathFullAccess(pathOrig);
        if (path == null)
            return ChatAgentToolService.ToolError(FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
        // list/diff 都要求文件当前存在；restore 允许"目标已被删"这种场景。
        if (!File.Exists(path) && action != "restore")
            return "文件不存在: " + pathOrig + "（如需把删除/覆盖前的快照写回，用 action=restore）";

        // max_changes falls back to 30. For example, "abc" fails to parse and leaves 0, and "-5"
        // is not positive, so both end up as 30.
        int maxChanges = 30;
        var mcStr = ChatAgentToolService.GetStr(args, "max_changes");
        if (!string.IsNullOrWhiteSpace(mcStr)) int.TryParse(mcStr, out maxChanges);
        if (maxChanges <= 0) maxChanges = 30;

        // b defaults to "current" here. a is passed through as given, possibly null, for
        // FileVersionStore to interpret.
        return action switch
        {
            "list" => FileVersionStore.ListVersions(path),
            "diff" => FileVersionStore.Diff(path,
                ChatAgentToolService.GetStr(args, "a"),
                ChatAgentToolService.GetStr(args, "b") ?? "current", maxChanges),
            "restore" => FileVersionStore.Restore(path, ChatAgentToolService.GetStr(args, "version")),
            _ => ChatAgentToolService.ToolError("未知 action '" + action + "'，支持 list/diff/restore"),
        };
    }

    /// <summary>递归复制目录下所有文件/子目录，返回"覆盖前给已有文件存了版本快照"的次数。
    /// skip 非空时其中名单里的目标不复制（保留原样）。snapBudget 是还能尝试存快照的剩余配额，
    /// 用 ref 原位扣减，递归子目录时接着用同一个数。</summary>
    private static int CopyDirectory(string srcDir, string dstDir, HashSet<string>? skip, ref int snapBudget)
    {
        // The destination directory is created even when all of its files are skipped, so the
        // source directory structure is always mirrored.
        Directory.CreateDirectory(dstDir);
        int snapshotted = 0;
        foreach (var file in Directory.GetFiles(srcDir))
        {
            var dstFile = Path.Combine(dstDir, Path.GetFileName(file));
            // Skip entries are matched on the full destination path, built the same way HandleCopy
            // built the victims list.
            if (skip == null || !skip.Contains(dstFile))
            {
                // 只给受版本管理且确实要覆盖一个已存在目标的文件存快照。
                if (snapBudget > 0 && File.Exists(dstFile) && FileVersionStore.IsVersioned(dstFile))
                {
                    // The budget is decremented before Snapshot is called, so an attempt that
                    // yields no version still uses a slot. With 60 versioned targets being
                    // overwritten, only the first 50 get snapshot attempts.
                    snapBudget--;
                    if (FileVersionStore.Snapshot(dstFile, "fs_cp_overwrite") is not null) snapshotted++;
                }
                // Each file is copied over its target regardless of the snapshot outcome.
                File.Copy(file, dstFile, overwrite: true);
                // Every copied file is recorded individually. HandleCopy also records the
                // destination root.
                WriteLedger.Record(dstFile, "fs_cp");
            }
        }

        // Subdirectories are processed after the files. They share the same skip set and remaining
        // budget, so the order in which directories are visited decides which files get snapshots.
        foreach (var dir in Directory.GetDirectories(srcDir))
        {
            var dstSub = Path.Combine(dstDir, Path.GetFileName(dir));
            // The snapshot counts from all levels are summed into one total for the reply.
            snapshotted += CopyDirectory(dir, dstSub, skip, ref snapBudget);
        }
        return snapshotted;
    }

    /// <summary>系统敏感路径判定（委托 Services.Infrastructure.PathSecurity.IsSystemProtected）：盘符根/系统关键目录/系统关键文件/
    /// 应用自身目录命中就拒绝删除。</summary>
    private static bool IsProtectedPath(string path) => Services.Infrastructure.PathSecurity.IsSystemProtected(path);

    /// <summary>Full paths equal ignoring case and trailing separators.</summary>
    private static bool IsSamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
