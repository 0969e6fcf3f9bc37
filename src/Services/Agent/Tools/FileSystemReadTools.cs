/*
 * Exposes read-side file tools to the chat agent: fs_glob, fs_read, fs_grep and fs_ls, plus
 * fs_section, which can also rewrite Markdown sections. ExecuteAsync dispatches each call by tool
 * name to a handler. Each handler resolves its path through ResolvePath, ResolvePathFullAccess or
 * ResolveRoot. Relative paths are anchored at GetEffectiveRoot, while containment checks use
 * AllowedRootPath, or the workspace directory when that is unset. All state is static and shared:
 * the root override, the result cache that is cleared when the project changes, and the read and
 * write ledgers. Every handler returns a formatted text block, and failures come back as returned
 * strings rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent.Runtime;
using AcademicPaperAssistant.Services.Documents;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Agent.Tools
{
    /// <summary>
    /// 文件系统工具：fs_glob / fs_read / fs_grep / fs_ls / fs_section
    /// 相对路径基于项目工作目录解析
    /// </summary>
    public class FileSystemReadTools : IToolHandler
    {
        /// <summary>
        /// Process-wide root override that every resolver reads. When it is null, they fall back to
        /// WorkspaceService.GetWorkspaceDir(), so setting it narrows or moves the boundary for all
        /// five tools at once.
        /// </summary>
        public static string? AllowedRootPath { get; set; }

        /// <summary>
        /// Runs once per AppDomain, so a single subscription to ActiveProjectChanged serves every
        /// instance. Relative paths resolve against the active project folder, so cached fs_read,
        /// fs_glob and fs_grep results from the previous project would point at the wrong files.
        /// </summary>
        static FileSystemReadTools()
        {
            // 切换项目后清空文件读取相关的结果缓存
            ProjectTools.ActiveProjectChanged += _ =>
            {
                ToolResultCache.Shared.Invalidate("fs_read");
                ToolResultCache.Shared.Invalidate("fs_glob");
                ToolResultCache.Shared.Invalidate("fs_grep");
            };
        }

        /// <summary>
        /// 获取有效的工作根目录：根目录下的当前项目目录，其次为根目录内的临时写入目录，否则为根目录本身
        /// </summary>
        internal static string GetEffectiveRoot()
        {
            // The base root is taken before the project check. The project folder is then always a
            // direct child of it. For example, root "D:\ws" with active project "thesis" gives
            // "D:\ws\thesis", even if that folder does not exist yet.
            var root = AllowedRootPath ?? WorkspaceService.GetWorkspaceDir();
            var active = WorkspaceService.ActiveProjectName;
            if (!string.IsNullOrWhiteSpace(active))
                return Path.Combine(root, active);

            // The temp write base is used only when no project is active and it lies inside the
            // root. A temp base outside the root is ignored, and the root itself is returned.
            var tempBase = WorkspaceService.CurrentTempWriteBase;
            if (!string.IsNullOrWhiteSpace(tempBase) &&
                AcademicPaperAssistant.Services.Agent.Runtime.PathContainment.IsUnder(root, tempBase))
                return tempBase;

            return root;
        }

        /// <summary>
        /// Builds the tool schemas the model sees. The defaults written in these descriptions match
        /// the handler fallbacks: head_lines 30, max_chars 8000, offset 0, head_limit 50, context
        /// 0, glob mode full, grep mode content and section mode replace. Keep the text and the
        /// code in step when changing either.
        /// </summary>
        public List<ToolDefinition> GetDefinitions()
        {
            return new List<ToolDefinition>
            {
                ChatAgentToolService.ToolDef("fs_glob",
                    "按文件名模式搜索文件。mode=count(仅数量+前5)/summary(按目录分组统计)/full(完整列表,默认)",
                    new
                    {
                        pattern = ChatAgentToolService.Str("文件名模式，如 *.cs / **/*.md"),
                        mode = ChatAgentToolService.Str("count/summary/full，默认full"),
                        path = ChatAgentToolService.Str("子目录(可选)"),
                    },
                    "pattern"),

                ChatAgentToolService.ToolDef("fs_read",
                    "读取文件内容。支持 PDF / Word(.docx/.docm/.doc) / Excel(.xlsx/.xlsm) / PPT(.pptx/.pptm) / .md / .txt / 源代码：PDF 自动提取文字（扫描件自动OCR、加密会提示），Excel 按工作表输出、PPT 按幻灯片输出、Word 转结构化文本。mode=info(仅元信息)/structure(.docx段落骨架+.md标题大纲)/head(前N行)/full(全文,默认)；不传mode时 .pdf→head、大.docx→structure、大.md→head、其余→full。⚠\uFE0F用户引用/上传的文件（消息中的“📄 文件: 路径”）直接调用本工具读取，不要先 find_tools 搜工具、也不要先查知识库。大文件用offset分页，配合max_chars=50000扩大单次容量。编辑文件前先用本工具读取确认原文，不要凭记忆或grep搜索结果构造fs_edit的old_string",
                    new
                    {
                        filepath = ChatAgentToolService.Str("文件路径（支持 PDF/Word/Excel/PPT/文本）"),
                        mode = ChatAgentToolService.Str("读取模式: info/structure/head/full。不传则自动选择(.pdf→head,大.docx→structure,大.md→head,其余→full)"),
                        head_lines = ChatAgentToolService.Str("mode=head时显示行数，默认30"),
                        max_chars = ChatAgentToolService.Str("mode=full时最大字符数，默认8000。大文件可设30000~50000一次读完"),
                        offset = ChatAgentToolService.Str("mode=full时的起始字符偏移量，默认0。用于分段读取: 第1次offset=0,max_chars=8000; 第2次offset=8000"),
                    },
                    "filepath"),

                ChatAgentToolService.ToolDef("fs_grep",
                    "用正则表达式搜索文件内容。mode=files_only(仅匹配文件路径)/count(每文件匹配数)/content(匹配行+上下文,默认)。文件搜索优先用它而非fs_glob",
                    new
                    {
                        pattern = ChatAgentToolService.Str("正则表达式"),
                        mode = ChatAgentToolService.Str("files_only/count/content，默认content"),
                        glob = ChatAgentToolService.Str("文件名过滤如 *.cs(可选)"),
                        path = ChatAgentToolService.Str("子目录(可选)"),
                        head_limit = ChatAgentToolService.Int("最大匹配数，默认50"),
                        context = ChatAgentToolService.Int("匹配行前后各显示多少行，默认0（只看匹配行）"),
                    },
                    "pattern"),

                ChatAgentToolService.ToolDef("fs_ls",
                    "列出目录内容。mode=summary(按类型分组统计,>50条目自动)/tree(2层目录树)/flat(完整列表,默认)",
                    new
                    {
                        path = ChatAgentToolService.Str("目录路径(可选)"),
                        mode = ChatAgentToolService.Str("summary/tree/flat，不传则>50条目自动summary"),
                    }),

                ChatAgentToolService.ToolDef("fs_section",
                    "Markdown章节读写。mode=read(读取指定章节全文,纯读取无副作用)/replace(替换,content必填,空content=清空!)/append(追加到章节末尾)/insert(新建章节)。heading传空或'_list'列出所有标题。dry_run=true可预览replace效果不实际写入",
                    new
                    {
                        filepath = ChatAgentToolService.Str(".md文件路径"),
                        heading = ChatAgentToolService.Str("章节标题(不含##)，传空或'_list'列出所有标题"),
                        content = ChatAgentToolService.Str("章节内容(read/replace/append/insert时)"),
                        mode = ChatAgentToolService.Str("read/replace(默认)/append/insert"),
                        dry_run = ChatAgentToolService.Str("设为'true'时仅预览replace结果不实际写入(默认false)"),
                    },
                    "filepath", "heading"),
            };
        }

        /// <summary>
        /// All work runs synchronously on the calling thread and is wrapped in a completed Task.
        /// The token is checked here once and again only inside fs_grep's per-file loops, so a long
        /// fs_read or fs_ls cannot be cancelled midway.
        /// </summary>
        public Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args,
            IAiProvider provider, System.Threading.CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // Unrecognised tool names produce a tool error string rather than an exception, so the
            // caller always receives a string result.
            var result = toolName switch
            {
                "fs_glob" => HandleGlob(args),
                "fs_read" => HandleRead(args),
                "fs_grep" => HandleGrep(args, ct),
                "fs_ls" => HandleListDir(args),
                "fs_section" => HandleSection(args),
                _ => ChatAgentToolService.ToolError("未知工具"),
            };
            return Task.FromResult(result);
        }

        // ── fs_glob ───────────────────────────────────────────────────────────

        private static string HandleGlob(Dictionary<string, JsonElement> args)
        {
            var pattern = ChatAgentToolService.GetStr(args, "pattern");
            if (string.IsNullOrWhiteSpace(pattern))
                return ChatAgentToolService.ToolError("pattern 不能为空，请提供文件名模式，如 *.cs 或 **/*.md");

            var subPath = ChatAgentToolService.GetStr(args, "path");
            // ResolveRoot returns null both for a path containing traversal and for a path outside
            // the root. Either case is reported here with the same "root not configured" message.
            var root = ResolveRoot(subPath);
            if (root == null)
                return ChatAgentToolService.ToolError("未配置项目根目录，无法访问文件系统");

            if (!Directory.Exists(root))
                return FsErrorCodes.Wrap("NOT_FOUND", $"目录不存在: {root}");

            // Any mode other than count or summary, including a misspelled one, falls through to
            // the full listing below.
            var mode = ChatAgentToolService.GetStr(args, "mode") ?? "full";

            try
            {
                // The 200-file cap is applied before mode formatting, so count and summary also
                // report at most 200 matches even when more files exist.
                var files = FindFiles(root, pattern!).Take(200).ToList();

                if (files.Count == 0)
                    return FsErrorCodes.Wrap("NOT_FOUND", $"在 {root} 中未找到匹配 '{pattern}' 的文件");

                return mode switch
                {
                    "count" => GlobCount(root, files, pattern!),
                    "summary" => GlobSummary(root, files, pattern!),
                    _ => GlobFull(root, files, pattern!),
                };
            }
            catch (Exception ex)
            {
                // Exceptions from enumeration, such as an invalid search pattern or an
                // inaccessible directory, become a plain failure message rather than a tool error
                // or error code.
                return $"文件搜索失败: {ex.Message}";
            }
        }

        /// <summary>
        /// Reports the total and the first five paths relative to the search root, in enumeration
        /// order with no sorting.
        /// </summary>
        private static string GlobCount(string root, List<string> files, string pattern)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"匹配 '{pattern}'：{files.Count} 个文件");
            sb.AppendLine("前 5 个：");
            foreach (var f in files.Take(5))
            {
                // The relative path is made by deleting every occurrence of the root string and
                // then stripping leading separators. For example, root "D:\ws" and file
                // "D:\ws\src\a.cs" give "src\a.cs".
                var rel = f.Replace(root, "").TrimStart('\\', '/');
                sb.AppendLine($"  - {rel}");
            }
            if (files.Count > 5)
                sb.AppendLine($"> ...(共 {files.Count} 个，用 mode='full' 查看完整列表)");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Groups matches by their relative directory and shows up to 15 groups, sorted by name,
        /// with up to three file names each. Files directly in the search root are grouped under
        /// the "(根目录)" label.
        /// </summary>
        private static string GlobSummary(string root, List<string> files, string pattern)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"匹配 '{pattern}'：{files.Count} 个文件");
            sb.AppendLine();

            // 按目录分组
            var groups = files
                .GroupBy(f =>
                {
                    // GetDirectoryName of a bare file name returns an empty string, which is what
                    // routes top-level files to the root label.
                    var dir = Path.GetDirectoryName(f.Replace(root, "").TrimStart('\\', '/'));
                    return string.IsNullOrEmpty(dir) ? "(根目录)" : dir;
                })
                .OrderBy(g => g.Key);

            // groups is a deferred query, so it is regrouped on each enumeration: here, and twice
            // more in the overflow check below.
            foreach (var group in groups.Take(15))
            {
                sb.AppendLine($"  {group.Key}/ ({group.Count()})");
                foreach (var f in group.Take(3))
                    sb.AppendLine($"    - {Path.GetFileName(f)}");
                if (group.Count() > 3) sb.AppendLine($"    ...(还有 {group.Count() - 3} 个)");
            }
            if (groups.Count() > 15)
                sb.AppendLine($"  ...(还有 {groups.Count() - 15} 个目录)");
            sb.AppendLine();
            sb.AppendLine("> 用 mode='full' 查看完整列表");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Lists every match with its size. Each line costs one FileInfo lookup, so at most 200
        /// stat calls are made.
        /// </summary>
        private static string GlobFull(string root, List<string> files, string pattern)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"在 {root} 中找到 {files.Count} 个匹配 '{pattern}' 的文件:");
            foreach (var f in files)
            {
                var rel = f.Replace(root, "").TrimStart('\\', '/');
                var size = new FileInfo(f).Length;
                sb.AppendLine($"  - {rel} ({FormatSize(size)})");
            }
            // The cap note appears whenever exactly 200 files came back, which also happens when
            // the true total is exactly 200.
            if (files.Count >= 200)
                sb.AppendLine("  ...(已达 200 上限)");
            return sb.ToString().TrimEnd();
        }

        // ── fs_read ──────────────────────────────────────────────────────────

        private static string HandleRead(Dictionary<string, JsonElement> args)
        {
            // 兼容 path / filepath / source / src / input / filename / file——小模型常把"文件路径"写成 file="..."
            var filePath = ChatAgentToolService.GetStr(args, "path");
            // Keys are tried in a fixed order: path, then filepath, then source, src, input,
            // filename and file. The first non-blank value wins, so a caller passing both path and
            // filepath gets path.
            if (string.IsNullOrWhiteSpace(filePath))
                filePath = ChatAgentToolService.GetStr(args, "filepath");
            if (string.IsNullOrWhiteSpace(filePath))
                filePath = new[] { "source", "src", "input", "filename", "file" }
                        .Select(k => ChatAgentToolService.GetStr(args, k))
                        .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            if (string.IsNullOrWhiteSpace(filePath))
                return ChatAgentToolService.ToolError("未收到文件路径。请用 fs_read(file='完整路径') 或 fs_read(filepath='完整路径') 调用");

            // ── 跨项目路径容错 ──────────────────────────────────────────────
            // 绝对路径直接尝试（不强制 ResolvePath 校验，避免跨项目时被拦截）
            string? resolved;
            if (Path.IsPathRooted(filePath))
            {
                resolved = Path.GetFullPath(filePath); // 规范化但不校验边界
            }
            else
            {
                // Relative paths go through ResolvePath. It rejects traversal and anything outside
                // the root, and it may create the effective root directory as a side effect.
                resolved = ResolvePath(filePath);
                if (resolved == null)
                    return ChatAgentToolService.ToolError(
                        FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE",
                            $"路径校验失败。工作区根目录: {AllowedRootPath ?? "(未设置)"}"));
            }

            // The error shows both the caller's original text and the resolved full path, so the
            // model can see where a relative path landed.
            if (!File.Exists(resolved))
                return FsErrorCodes.Wrap("NOT_FOUND", $"文件不存在: {filePath}\n完整路径: {resolved}");

            var ext = Path.GetExtension(resolved).ToLowerInvariant();
            // This extension blocklist is the only binary guard. Any other extension goes on to
            // the parser.
            if (new[] { ".dll", ".exe", ".bin", ".dat", ".pdb", ".obj", ".cache" }.Contains(ext))
                return FsErrorCodes.Wrap("BINARY", $"不支持读取 {ext} 类型文件（二进制/系统文件）");

            var fi = new FileInfo(resolved);
            // The limit is exactly 20 MiB (20,971,520 bytes), checked against the on-disk size
            // before any parsing or conversion.
            if (fi.Length > 20 * 1024 * 1024)
                return FsErrorCodes.Wrap("TOO_LARGE", $"文件过大 ({FormatSize(fi.Length)})，上限 20MB");

            // 读账本：record 文件被读取，供 fs_write/fs_edit 校验
            ReadLedger.Record(resolved);

            // 二进制 .doc（Word 97-2003）转 .docx 后再解析
            if (ext == ".doc")
            {
                // On success this either returns the original path, when the file is really an
                // Open XML package, or returns a cached .docx copy. The rest of the method then
                // treats the file as .docx.
                var converted = TryConvertLegacyDoc(resolved, out var docErr);
                if (converted == null)
                    return ChatAgentToolService.ToolError(docErr ?? "二进制 .doc 转换失败");
                resolved = converted;
                ext = ".docx";
            }

            var mode = ChatAgentToolService.GetStr(args, "mode");
            // All three numeric options fall back to their defaults when missing. No range clamp
            // is applied, so the caller's values reach the mode handlers unchanged.
            var maxChars = ChatAgentToolService.GetInt(args, "max_chars", 8000);
            var headLines = ChatAgentToolService.GetInt(args, "head_lines", 30);
            var offset = ChatAgentToolService.GetInt(args, "offset", 0);

            // ── 自动选择最佳模式 ──────────────────────────────────────────────
            if (string.IsNullOrWhiteSpace(mode))
            {
                // fi still describes the original file, so a converted .doc is judged by its
                // legacy size. For example, a 600 KB .docx with no mode gets structure mode, while
                // a 400 KB one gets full mode.
                if (ext is ".docx" or ".doc" && fi.Length > 500 * 1024)
                    mode = "structure"; // 大 Word 文件，自动用结构模式
                else if (ext == ".md" && fi.Length > 100 * 1024)
                    mode = "head"; // 大 Markdown，前30行通常够用
                else if (ext == ".pdf")
                    mode = "head"; // PDF 全文可能很大，默认只读前30行
                else
                    mode = "full"; // 小文件直接全文
            }

            try
            {
                // An unknown mode string reads the same as full. Exceptions escaping any mode
                // handler become a plain failure message.
                return mode switch
                {
                    "info" => HandleReadInfo(resolved, ext, fi),
                    "structure" => HandleReadStructure(resolved, ext, fi.Length),
                    "head" => HandleReadHead(resolved, ext, headLines, maxChars),
                    "full" => HandleReadFull(resolved, ext, fi.Length, maxChars, offset),
                    _ => HandleReadFull(resolved, ext, fi.Length, maxChars, offset),
                };
            }
            catch (Exception ex)
            {
                return $"读取文件失败: {ex.Message}";
            }
        }

        /// <summary>二进制 .doc → .docx：通过 Microsoft Word COM 转换，成功后缓存为 .docx 供 Open XML 解析</summary>
        private static string? TryConvertLegacyDoc(string resolved, out string? error)
        {
            error = null;
            var head = new byte[4];
            // Only the first four bytes are read, to tell the container type apart. A file shorter
            // than four bytes is reported as empty or damaged before any Word work starts.
            try { using var fs0 = File.OpenRead(resolved); if (fs0.Read(head, 0, 4) < 4) { error = ".doc 文件为空或已损坏"; return null; } }
            catch (Exception ex) { error = "无法打开文件: " + ex.Message; return null; }

            // OOXML ZIP 容器（PK）：扩展名为 .doc 但内容实际是 Open XML，直接解析
            if (head[0] == 0x50 && head[1] == 0x4B)
                return resolved;

            // Anything that is neither a ZIP package nor this four-byte header is rejected without
            // starting Word.
            if (!(head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0))
            { error = "该 .doc 不是有效的 Word 97-2003 文档"; return null; }

            var fi = new FileInfo(resolved);
            // The cache key combines base name, UTC write time to the second and byte length. For
            // example, "paper.doc" of 52,224 bytes gives "paper_<timestamp>_52224.docx", so
            // editing the source produces a new key and the stale copy is never reused.
            var cacheKey = $"{Path.GetFileNameWithoutExtension(resolved)}_{fi.LastWriteTimeUtc:yyyyMMddHHmmss}_{fi.Length}.docx";
            var cacheDir = DataDirConfig.EnsureDir("doc_convert_cache");
            // Splitting on invalid file-name characters and rejoining with "_" replaces each such
            // character with an underscore. The result is always a single valid file name inside
            // the cache directory.
            var dst = Path.Combine(cacheDir, string.Join("_", cacheKey.Split(Path.GetInvalidFileNameChars())));
            // A non-empty cached file is returned directly. A zero-length leftover from a failed
            // save is ignored, and conversion is retried.
            if (System.IO.File.Exists(dst) && new FileInfo(dst).Length > 0) return dst;

            // Word COM 需要 STA 线程，在独立线程中执行
            string? result = null; Exception? threadErr = null;
            // result and threadErr are captured locals written by the worker thread and read here
            // only after Join returns true.
            var thread = new System.Threading.Thread(() =>
            {
                try { result = ConvertWithWordCom(resolved, dst) ? dst : null; }
                catch (Exception te) { threadErr = te; }
            });
            // Word automation must run on a single-threaded apartment. Marking the thread as
            // background keeps a hung Word call from holding the process open at exit.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // After the 90-second timeout the worker thread is left running. The caller gets only
            // the timeout message.
            if (!thread.Join(TimeSpan.FromSeconds(90)))
            { error = "Word 转换超时（可能被对话框阻塞）。请关闭 Word 弹窗后重试，或用 Word 将文件另存为 .docx 再读取"; return null; }
            // A null result with no exception means ConvertWithWordCom returned false: no Word
            // ProgID, no application object, or no output file. That case is reported as Word not
            // being installed.
            if (result == null)
            {
                var msg = threadErr?.Message;
                if (msg != null && (msg.Contains("RPC") || msg.Contains("COM")))
                    error = "调用本机 Word 失败（RPC/COM 错误）。请确认已安装桌面版 Microsoft Word，或手动另存为 .docx 后读取";
                else if (msg != null)
                    error = "Word 转换失败: " + msg + "（也可手动另存为 .docx 后读取）";
                else
                    error = "本机未安装 Microsoft Word，无法转换二进制 .doc。请用 Word/WPS 另存为 .docx 后重新读取";
            }
            return result;
        }

        /// <summary>
        /// Drives Word entirely through late-bound reflection on the ProgID, so no interop assembly
        /// is referenced. Returns true only when a non-empty dst file exists at the end.
        /// </summary>
        private static bool ConvertWithWordCom(string src, string dst)
        {
            // A missing registration for the ProgID yields null here, and the method returns false
            // without starting anything.
            var wordType = Type.GetTypeFromProgID("Word.Application");
            if (wordType == null)
                return false;

            object? app = null;
            object? docs = null;
            object? doc = null;
            try
            {
                app = Activator.CreateInstance(wordType);
                if (app == null)
                    return false;

                var appType = app.GetType();
                // Word is kept hidden, and DisplayAlerts is set before opening, so that prompts do
                // not block the automation thread.
                appType.InvokeMember("Visible", BindingFlags.SetProperty, null, app, new object[] { false });
                appType.InvokeMember("DisplayAlerts", BindingFlags.SetProperty, null, app, new object[] { 0 });
                docs = appType.InvokeMember("Documents", BindingFlags.GetProperty, null, app, Array.Empty<object>());
                if (docs == null)
                    return false;

                // The arguments are positional: the source path, Missing.Value to leave the second
                // parameter at its default, and true for the third, which opens the document
                // read-only.
                doc = docs.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, docs,
                    new object[] { src, Missing.Value, true });
                if (doc == null)
                    return false;

                // 16 = wdFormatXMLDocument
                try
                {
                    // SaveAs2 is tried first. If the late-bound call reports the member missing,
                    // the older SaveAs with the same two arguments is used instead.
                    doc.GetType().InvokeMember("SaveAs2", BindingFlags.InvokeMethod, null, doc, new object[] { dst, 16 });
                }
                catch (MissingMemberException)
                {
                    doc.GetType().InvokeMember("SaveAs", BindingFlags.InvokeMethod, null, doc, new object[] { dst, 16 });
                }
                // Close is called with false so the opened source is not saved back. doc is then
                // nulled so the finally block does not release an already-closed reference.
                doc.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, doc, new object[] { false });
                doc = null;
                // Quit ends the Word process started by CreateInstance. The finally block only
                // releases the COM references it still holds.
                appType.InvokeMember("Quit", BindingFlags.InvokeMethod, null, app, Array.Empty<object>());
                return File.Exists(dst) && new FileInfo(dst).Length > 0;
            }
            finally
            {
                // Each release is wrapped separately, so one failing release does not skip the
                // others. Order goes from innermost to outermost object: document, collection,
                // application.
                try { if (doc != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(doc); } catch { }
                try { if (docs != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(docs); } catch { }
                try { if (app != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(app); } catch { }
            }
        }

        /// <summary>
        /// Returns only metadata: name, full path, extension, size and local modification time. For
        /// Word packages it adds counts from the document body.
        /// </summary>
        private static string HandleReadInfo(string resolved, string ext, FileInfo fi)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"### {Path.GetFileName(resolved)}");
            sb.AppendLine($"路径：`{resolved}` | 类型：{ext} | 大小：{FormatSize(fi.Length)}");
            sb.AppendLine($"修改时间：{fi.LastWriteTime:yyyy-MM-dd HH:mm}");

            // Any failure to open or parse the package is swallowed, and the reply keeps its basic
            // metadata lines.
            if (ext is ".docx" or ".doc")
            {
                try
                {
                    using var doc = WordprocessingDocument.Open(resolved, false);
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body != null)
                    {
                        // Paragraphs, tables and section properties are counted as direct body
                        // children only. Drawings are counted across all descendants, so images
                        // inside tables or nested content are included.
                        var paraCount = body.Elements<Paragraph>().Count();
                        var tableCount = body.Elements<Table>().Count();
                        var imageCount = body.Descendants<Drawing>().Count();
                        var sectionCount = body.Elements<SectionProperties>().Count();
                        sb.AppendLine($"段落数：{paraCount} | 表格数：{tableCount} | 图片数：{imageCount} | 节数：{sectionCount}");
                    }
                }
                catch
                {
                }
            }

            sb.AppendLine();
            sb.AppendLine("> 若需查看结构，请用 mode='structure'；若需读内容，请用 mode='full'");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Routes Word packages to the paragraph skeleton and Markdown or plain text to the heading
        /// outline. Any other type gets a hint line instead of content.
        /// </summary>
        private static string HandleReadStructure(string resolved, string ext, long size)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"### {Path.GetFileName(resolved)}");
            sb.AppendLine($"类型：{ext} | 大小：{FormatSize(size)}");
            sb.AppendLine();

            if (ext is ".docx" or ".doc")
                return HandleDocxStructure(resolved, sb);

            if (ext is ".md" or ".txt" or ".markdown")
                return HandleMarkdownStructure(resolved, sb);

            sb.AppendLine("> 此文件类型不支持结构模式，请改用 mode='head' 或 mode='full'");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes into the header already built by the caller and returns the finished text. Parse
        /// failures are appended to that same builder, so the header is kept.
        /// </summary>
        private static string HandleDocxStructure(string resolved, StringBuilder sb)
        {
            try
            {
                using var doc = WordprocessingDocument.Open(resolved, false);
                var body = doc.MainDocumentPart?.Document?.Body;
                if (body == null)
                    return sb.AppendLine("(无法解析文档)").ToString().TrimEnd();

                // Only top-level paragraphs are listed, so paragraphs inside table cells are
                // counted neither here nor in the style statistics.
                var paragraphs = body.Elements<Paragraph>().ToList();
                // Style IDs are counted case-insensitively across every paragraph, including empty
                // ones, even though empty paragraphs are never displayed.
                var styleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                sb.AppendLine($"--- 段落结构 (共 {paragraphs.Count} 段，仅显示非空段) ---");

                var shown = 0;
                foreach (var para in paragraphs)
                {
                    var text = para.InnerText?.Trim() ?? "";
                    // Paragraphs with no explicit style ID are counted as "Normal".
                    var style = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "Normal";
                    if (!styleCounts.ContainsKey(style))
                        styleCounts[style] = 0;
                    styleCounts[style]++;

                    // At most 60 non-empty paragraphs are shown, each cut to 80 characters plus
                    // "...". Style counting still continues over the whole body.
                    if (!string.IsNullOrWhiteSpace(text) && shown < 60)
                    {
                        var preview = text.Length > 80 ? text.Substring(0, 80) + "..." : text;
                        // The bracketed number is the paragraph's position among all top-level
                        // paragraphs, empty ones included. The numbering therefore has gaps
                        // wherever empty paragraphs were skipped.
                        var index = paragraphs.IndexOf(para);
                        sb.AppendLine($"  [{index}] {style}: {preview}");
                        shown++;
                    }
                }
                // The overflow figure subtracts the shown count from the total paragraph count, so
                // it includes skipped empty paragraphs. With 100 paragraphs and 60 shown it prints
                // 40.
                if (shown >= 60)
                    sb.AppendLine($"  ...(还有 {paragraphs.Count - shown} 段)");

                sb.AppendLine();
                sb.AppendLine("--- 样式统计 ---");
                // Only the 20 most frequent styles are printed, in descending order of count.
                foreach (var (style, count) in styleCounts.OrderByDescending(kv => kv.Value).Take(20))
                    sb.AppendLine($"  {style}: {count}");

                var tables = body.Elements<Table>().ToList();
                if (tables.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"--- 表格 ({tables.Count} 个) ---");
                    for (var t = 0; t < tables.Count; t++)
                    {
                        // Rows counts the table's direct rows. Columns is the cell count of the
                        // first row only, so merged or uneven rows are not reflected. A table with
                        // no rows prints 0c.
                        var rows = tables[t].Elements<TableRow>().Count();
                        var firstRow = tables[t].Elements<TableRow>().FirstOrDefault();
                        var cols = firstRow == null ? 0 : firstRow.Elements<TableCell>().Count();
                        sb.AppendLine($"  T{t}: {rows}r x {cols}c");
                    }
                }

                var drawings = body.Descendants<Drawing>().ToList();
                if (drawings.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"--- 图片 ({drawings.Count} 张) ---");
                }

                sb.AppendLine();
                sb.AppendLine("> 结构模式仅展示骨架。若需按模板排版，请用 format_template_inspect → format_plan_create → format_plan_validate → format_execute；不要默认套用学位论文模板。");
                return sb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                return sb.AppendLine($"(解析失败: {ex.Message})").ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Lists every line beginning with "#" as written, at any heading level and wherever it
        /// appears in the file. Read or parse errors are turned into a hint line.
        /// </summary>
        private static string HandleMarkdownStructure(string resolved, StringBuilder sb)
        {
            try
            {
                var lines = File.ReadAllLines(resolved, Encoding.UTF8);
                sb.AppendLine($"--- 标题大纲 (共 {lines.Length} 行) ---");
                foreach (var line in lines)
                {
                    // Matching is a plain prefix test with no requirement for a following space,
                    // so "#tag" also counts as a heading.
                    if (line.StartsWith("#"))
                        sb.AppendLine($"  {line.TrimEnd()}");
                }
                if (!lines.Any(l => l.StartsWith("#")))
                    sb.AppendLine("  (无 Markdown 标题，请用 mode='head' 预览内容)");
            }
            catch
            {
                sb.AppendLine("  (解析失败，请用 mode='full')");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Shows a leading slice of the file. For Word packages that means non-empty paragraphs,
        /// for PDF the parser's text lines, and for everything else raw UTF-8 lines. maxChars is
        /// applied only in the raw-text branch.
        /// </summary>
        private static string HandleReadHead(string resolved, string ext, int headLines, int maxChars)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"### {Path.GetFileName(resolved)} (前 {headLines} 行)");
            sb.AppendLine();

            if (ext is ".docx" or ".doc")
            {
                try
                {
                    using var doc = WordprocessingDocument.Open(resolved, false);
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body == null)
                        return "(无法解析)";

                    // For Word, head_lines counts non-empty paragraphs rather than lines, and each
                    // paragraph is cut at 120 characters. An unparseable body returns a bare
                    // message with no header.
                    var paras = body.Elements<Paragraph>()
                        .Where(p => !string.IsNullOrWhiteSpace(p.InnerText))
                        .Take(headLines)
                        .ToList();
                    foreach (var para in paras)
                    {
                        var text = para.InnerText ?? "";
                        if (text.Length > 120)
                            text = text.Substring(0, 120) + "...";
                        sb.AppendLine(text);
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"(解析失败: {ex.Message})");
                }
            }
            else if (ext == ".pdf")
            {
                try
                {
                    // The document parser is resolved from the service provider on each call. Its
                    // Content, Error and Warning drive what is shown.
                    var parsed = AppServiceProvider.GetService<IDocumentParser>().Parse(resolved);
                    if (string.IsNullOrWhiteSpace(parsed.Content))
                    {
                        sb.AppendLine($"(解析失败: {parsed.Error ?? "未提取到文字"})");
                    }
                    else
                    {
                        // Splitting on '\n' alone leaves any '\r' on each line. The first
                        // head_lines pieces are shown unchanged.
                        var lines = parsed.Content.Split('\n').Take(headLines);
                        sb.AppendLine(string.Join("\n", lines));
                        // The total-length note is added only when the extracted text exceeds 2000
                        // characters, regardless of how many lines were cut.
                        if (parsed.Content.Length > 2000)
                            sb.AppendLine($"\n> *(共 {parsed.Content.Length} 字符，仅显示前 {headLines} 行)*");
                        if (!string.IsNullOrWhiteSpace(parsed.Warning))
                            sb.AppendLine($"> ⚠\uFE0F {parsed.Warning}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"(解析失败: {ex.Message})");
                }
            }
            else
            {
                try
                {
                    // ReadAllLines reads the entire file before Take, so head mode on text files
                    // does not reduce I/O, only output.
                    var lines = File.ReadAllLines(resolved, Encoding.UTF8).Take(headLines);
                    var text = string.Join("\n", lines);
                    // The character cap runs after the line cap. For example, 30 lines totalling
                    // 9000 characters with maxChars 8000 are cut to 8000 characters plus "...".
                    if (text.Length > maxChars)
                        text = text.Substring(0, maxChars) + "...";
                    sb.AppendLine(text);
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"(读取失败: {ex.Message})");
                }
            }

            sb.AppendLine();
            sb.AppendLine("> 仅显示头部。若需全文，请用 mode='full'");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Extracts the complete text, then pages it by character offset. The header reports the
        /// pre-paging total, so callers can compute further offsets.
        /// </summary>
        private static string HandleReadFull(string resolved, string ext, long size, int maxChars, int offset = 0)
        {
            var parser = AppServiceProvider.GetService<IDocumentParser>();
            string content;
            string? warning = null;

            // PDF goes through Parse, so empty extracted text becomes an immediate failure that
            // carries the parser's own error when it has one. Every other type goes through
            // ParseContent.
            if (ext == ".pdf")
            {
                var parsed = parser.Parse(resolved);
                content = parsed.Content;
                warning = parsed.Warning;
                if (string.IsNullOrWhiteSpace(content))
                    return "读取失败: " + (parsed.Error ?? "未从 PDF 提取到文字");
            }
            else
            {
                content = parser.ParseContent(resolved);
            }

            var totalChars = content.Length;
            // Offsets are in characters of the extracted text, not bytes of the file. An offset of
            // zero or less leaves content unchanged.
            if (offset > 0)
            {
                // An offset at or past the end ends paging with an explicit "finished" message
                // instead of an empty page.
                if (offset >= totalChars)
                    return $"offset={offset} 已超出文件总字符数 {totalChars}，文件已读完。";
                content = content.Substring(offset);
            }

            // Truncation is judged on the remaining text after the offset. For example, total
            // 20,000 with offset 8000 leaves 12,000, which is cut to 8000 when max_chars is 8000.
            var truncated = content.Length > maxChars;
            if (truncated)
                content = content.Substring(0, maxChars);

            var sb = new StringBuilder();
            sb.AppendLine($"### {Path.GetFileName(resolved)}");
            sb.AppendLine($"路径：`{resolved}` | 类型：{ext} | 大小：{FormatSize(size)} | 总字符：{totalChars}");
            // The displayed range is offset to offset plus shown length. For the example above it
            // prints 8000-16000.
            if (offset > 0)
                sb.AppendLine($"分页：offset={offset}, max_chars={maxChars}（显示第 {offset}-{offset + content.Length} 字符）");
            if (!string.IsNullOrWhiteSpace(warning))
                sb.AppendLine($"> ⚠\uFE0F {warning}");
            sb.AppendLine();
            sb.AppendLine("```");
            sb.AppendLine(content);
            sb.AppendLine("```");

            if (truncated)
            {
                // The next offset is offset plus max_chars. Continuing the example, next is 16,000
                // and remaining is 4000. The "remaining" line is skipped when nothing is left, but
                // the continue hint is always printed.
                var nextOffset = offset + maxChars;
                var remaining = totalChars - nextOffset;
                sb.AppendLine();
                if (remaining > 0)
                    sb.AppendLine($"> 已截断到 {maxChars} 字符（共 {totalChars} 字符）。还有 {remaining} 字符未显示。");
                sb.AppendLine($"> 继续读：`fs_read(filepath=\"{resolved}\", mode=\"full\", offset={nextOffset}, max_chars={maxChars})`");
                sb.AppendLine("> 或者：`fs_section` 按章节读取；只需结构用 `mode=\"structure\"`");
            }
            else if (totalChars > 3000)
            {
                // This pointer toward the template workflow is added only for untruncated results
                // longer than 3000 characters.
                sb.AppendLine();
                sb.AppendLine($"> 全文已返回 {totalChars} 字符。若是排版任务建议使用模板驱动流程 format_template_inspect → format_plan_create → format_plan_validate → format_execute；若只需结构下次可用 mode='structure'");
            }
            return sb.ToString().TrimEnd();
        }

        // ── fs_grep ──────────────────────────────────────────────────────────

        private static string HandleGrep(Dictionary<string, JsonElement> args, System.Threading.CancellationToken ct)
        {
            // Searches file contents below the resolved root with a case-insensitive regex, in one
            // of three modes. Each mode scans a capped number of files and silently skips files
            // over 2 MB or files that cannot be read.
            var pattern = ChatAgentToolService.GetStr(args, "pattern");
            if (string.IsNullOrWhiteSpace(pattern))
                return ChatAgentToolService.ToolError("pattern 不能为空");

            var glob = ChatAgentToolService.GetStr(args, "glob");
            var subPath = ChatAgentToolService.GetStr(args, "path");
            var headLimit = ChatAgentToolService.GetInt(args, "head_limit", 50);
            var mode = ChatAgentToolService.GetStr(args, "mode") ?? "content";
            // Context lines are clamped to between 0 and 10. For example, a request for 25 becomes
            // 10, and -3 becomes 0.
            var context = Math.Clamp(ChatAgentToolService.GetInt(args, "context", 0), 0, 10);

            var root = ResolveRoot(subPath);
            if (root == null)
                return ChatAgentToolService.ToolError("未配置项目根目录，无法访问文件系统");

            if (!Directory.Exists(root))
                return FsErrorCodes.Wrap("NOT_FOUND", $"目录不存在: {root}");

            try
            {
                // An invalid pattern throws here and is reported through the outer catch as a
                // search failure.
                var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                // Enumeration is recursive and lazy. The exclusion tests look for
                // backslash-delimited folder names anywhere in the full path, so a folder named
                // bin or packages at any depth is skipped.
                var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                    .Where(f => !f.Contains("\\node_modules\\") && !f.Contains("\\.git\\") && !f.Contains("\\bin\\")
                        && !f.Contains("\\obj\\") && !f.Contains("\\__pycache__\\") && !f.Contains("\\.vs\\")
                        && !f.Contains("\\packages\\"));

                if (!string.IsNullOrWhiteSpace(glob))
                {
                    // Only "*" and "?" become wildcards, and everything else is escaped. For
                    // example, "*.cs" becomes ^.*\.cs$. The test runs against the file name only,
                    // so a glob containing a folder part never matches.
                    var globRegex = new Regex("^" + Regex.Escape(glob).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                        RegexOptions.IgnoreCase);
                    files = files.Where(f => globRegex.IsMatch(Path.GetFileName(f)));
                }

                // The whole file is tested as one string, so a match may cross line boundaries.
                // Only the first 200 enumerated files are considered, and at most 50 are listed.
                if (mode == "files_only")
                {
                    var matched = new List<string>();
                    foreach (var file in files.Take(200))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // Files over 2 MiB and any file that throws on read are skipped
                            // without notice, so a file of that kind may hold matches that never
                            // appear.
                            if (new FileInfo(file).Length > 2 * 1024 * 1024) continue;
                            var text = File.ReadAllText(file, Encoding.UTF8);
                            if (regex.IsMatch(text))
                                matched.Add(file.Replace(root, "").TrimStart('\\', '/'));
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (matched.Count == 0)
                        return FsErrorCodes.Wrap("NOT_FOUND", $"在 {root} 中未找到匹配 '{pattern}' 的文件");

                    var sbFiles = new StringBuilder();
                    sbFiles.AppendLine($"匹配 '{pattern}' 的文件 ({matched.Count} 个):");
                    foreach (var rel in matched.Take(50))
                        sbFiles.AppendLine($"  - {rel}");
                    if (matched.Count > 50)
                        sbFiles.AppendLine($"  ...(还有 {matched.Count - 50} 个)");
                    sbFiles.AppendLine("> 用 mode='content' 查看具体匹配行");
                    return sbFiles.ToString().TrimEnd();
                }

                if (mode == "count")
                {
                    var counts = new List<(string File, int Count)>();
                    var total = 0;
                    foreach (var file in files.Take(200))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            if (new FileInfo(file).Length > 2 * 1024 * 1024) continue;
                            // Counts matching lines, not individual matches. A line with three
                            // hits adds one.
                            var n = File.ReadAllLines(file, Encoding.UTF8).Count(l => regex.IsMatch(l));
                            if (n > 0)
                            {
                                counts.Add((file.Replace(root, "").TrimStart('\\', '/'), n));
                                total += n;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (counts.Count == 0)
                        return FsErrorCodes.Wrap("NOT_FOUND", $"在 {root} 中未找到匹配 '{pattern}' 的文件");

                    var sbCount = new StringBuilder();
                    sbCount.AppendLine($"搜索 '{pattern}'：{counts.Count} 个文件共 {total} 处匹配");
                    // Results are sorted by match count, highest first, and at most 30 files are
                    // listed. The heading total still covers every counted file.
                    foreach (var (rel, n) in counts.OrderByDescending(x => x.Count).Take(30))
                        sbCount.AppendLine($"  {n,4}  {rel}");
                    if (counts.Count > 30)
                        sbCount.AppendLine($"  ...(还有 {counts.Count - 30} 个文件)");
                    sbCount.AppendLine("> 用 mode='content' 查看具体匹配行");
                    return sbCount.ToString().TrimEnd();
                }

                // Content mode scans at most 100 files, fewer than the other modes, and stops
                // early once head_limit matches are collected.
                var results = new List<(string File, int Line, string Text, string? Context)>();
                foreach (var file in files.Take(100))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        if (new FileInfo(file).Length > 2 * 1024 * 1024) continue;
                        var lines = File.ReadAllLines(file, Encoding.UTF8);
                        for (var i = 0; i < lines.Length; i++)
                        {
                            if (!regex.IsMatch(lines[i])) continue;

                            var rel = file.Replace(root, "").TrimStart('\\', '/');
                            string? ctxText = null;
                            // Each context block spans up to context lines on either side, clipped
                            // at file bounds. The matching line is marked ">>" and every line
                            // shows its 1-based number.
                            if (context > 0)
                            {
                                // For example, a match at index 1 with context 3 gives from 0 and
                                // to 4, if the file has at least five lines.
                                var from = Math.Max(0, i - context);
                                var to = Math.Min(lines.Length - 1, i + context);
                                var ctxSb = new StringBuilder();
                                for (var j = from; j <= to; j++)
                                {
                                    var marker = j == i ? ">>" : "  ";
                                    ctxSb.AppendLine($"{marker} {j + 1}: {lines[j].TrimEnd()}");
                                }
                                ctxText = ctxSb.ToString().TrimEnd();
                            }
                            results.Add((rel, i + 1, lines[i].Trim(), ctxText));
                            // The limit check follows the add, so a head_limit of zero or less
                            // still yields exactly one match before both loops stop.
                            if (results.Count >= headLimit) break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // This second check ends the file loop once the inner loop has hit the limit,
                    // so no further files are opened.
                    if (results.Count >= headLimit) break;
                }

                if (results.Count == 0)
                    return FsErrorCodes.Wrap("NOT_FOUND", $"在 {root} 中未找到匹配 '{pattern}' 的内容");

                var sb = new StringBuilder();
                sb.AppendLine($"搜索 '{pattern}' 找到 {results.Count} 条匹配:");
                foreach (var (rel, line, text, ctxText) in results)
                {
                    if (!string.IsNullOrEmpty(ctxText))
                    {
                        sb.AppendLine($"  {rel}:{line}");
                        sb.AppendLine(ctxText);
                        sb.AppendLine();
                    }
                    else
                    {
                        var display = text.Length > 200 ? text.Substring(0, 200) + "..." : text;
                        sb.AppendLine($"  {rel}:{line}: {display}");
                    }
                }
                // The cap note prints whenever the result count reached head_limit, even if no
                // further matches existed.
                if (results.Count >= headLimit)
                    sb.AppendLine($"  ...(已达 {headLimit} 上限)");
                return sb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                return "内容搜索失败: " + ex.Message;
            }
        }

        // ── fs_ls ────────────────────────────────────────────────────────────

        private static string HandleListDir(Dictionary<string, JsonElement> args)
        {
            // A given path goes through ResolvePathFullAccess, which rejects traversal but does
            // not test containment. With no path, the listing starts at the base root rather than
            // the active project folder.
            var subPath = ChatAgentToolService.GetStr(args, "path");
            string dir;
            if (!string.IsNullOrWhiteSpace(subPath))
            {
                var resolved = ResolvePathFullAccess(subPath);
                if (resolved == null)
                    return ChatAgentToolService.ToolError(
                        FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));
                dir = resolved;
            }
            else
            {
                dir = AllowedRootPath ?? WorkspaceService.GetWorkspaceDir();
            }

            if (!Directory.Exists(dir))
                return FsErrorCodes.Wrap("NOT_FOUND", $"目录不存在: {dir}");

            var mode = ChatAgentToolService.GetStr(args, "mode");
            var dirs = Directory.GetDirectories(dir);
            var files = Directory.GetFiles(dir);
            // Directory and file arrays are read once here, before the try block. With no mode
            // given, more than 50 combined entries switch the listing to summary.
            if (string.IsNullOrWhiteSpace(mode) && dirs.Length + files.Length > 50)
                mode = "summary";

            try
            {
                // tree re-reads the directory itself and ignores the arrays above. Any other mode
                // string gives the flat listing.
                return (mode ?? "flat") switch
                {
                    "summary" => ListDirSummary(dir, dirs, files),
                    "tree" => ListDirTree(dir),
                    _ => ListDirFlat(dir, dirs, files),
                };
            }
            catch (Exception ex)
            {
                return "列出目录失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Summarises one directory level: subdirectory names (all of them when 20 or fewer,
        /// otherwise the first five) and file counts with total sizes grouped by lower-cased
        /// extension.
        /// </summary>
        private static string ListDirSummary(string root, string[] dirs, string[] files)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## {root}");
            sb.AppendLine();

            // extGroups is a deferred query, so grouping and the per-file size lookups run again
            // at each enumeration: in the loop and in the overflow check.
            var extGroups = files
                .GroupBy(f => Path.GetExtension(f).ToLowerInvariant())
                .Select(g => new
                {
                    Ext = string.IsNullOrEmpty(g.Key) ? "(无扩展名)" : g.Key,
                    Count = g.Count(),
                    Size = g.Sum(f => new FileInfo(f).Length),
                })
                .OrderByDescending(x => x.Count);

            sb.AppendLine($"子目录: {dirs.Length} 个");
            if (dirs.Length <= 20)
            {
                foreach (var d in dirs.OrderBy(x => x).Take(20))
                    sb.AppendLine($"  {Path.GetFileName(d)}");
            }
            else
            {
                foreach (var d in dirs.OrderBy(x => x).Take(5))
                    sb.AppendLine($"  {Path.GetFileName(d)}");
                sb.AppendLine($"  ...(还有 {dirs.Length - 5} 个)");
            }

            sb.AppendLine();
            // The overall size sums every file's length with a separate FileInfo per file,
            // independent of the grouped sums.
            sb.AppendLine($"文件: {files.Length} 个 (共 {FormatSize(files.Sum(f => new FileInfo(f).Length))})");
            foreach (var g in extGroups.Take(15))
                sb.AppendLine($"  {g.Ext}: {g.Count} 个 ({FormatSize(g.Size)})");
            if (extGroups.Count() > 15)
                sb.AppendLine($"  ...(还有 {extGroups.Count() - 15} 种扩展名)");

            sb.AppendLine();
            sb.AppendLine("> 用 mode='flat' 查看完整列表");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds a two-level view: up to 30 subdirectories sorted by name, each with its direct
        /// child counts and up to five of its own subdirectory names, followed by up to 10 files in
        /// the listed directory.
        /// </summary>
        private static string ListDirTree(string root)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## {root}");
            sb.AppendLine();

            var dirs = Directory.GetDirectories(root);
            var files = Directory.GetFiles(root);

            foreach (var d in dirs.OrderBy(x => x).Take(30))
            {
                // Counts stay at zero when a subdirectory cannot be read, so an access-denied
                // folder still appears, shown as (0子目录, 0文件).
                var subDirCount = 0;
                var fileCount = 0;
                try
                {
                    subDirCount = Directory.GetDirectories(d).Length;
                    fileCount = Directory.GetFiles(d).Length;
                }
                catch (Exception)
                {
                }
                sb.AppendLine($"  {Path.GetFileName(d)}/ ({subDirCount}子目录, {fileCount}文件)");

                try
                {
                    foreach (var sub in Directory.GetDirectories(d).Take(5))
                        sb.AppendLine($"    {Path.GetFileName(sub)}/");
                    // The overflow figure reuses the count taken above. For example, 8
                    // subdirectories print five names and "还有 3 个子目录".
                    var more = subDirCount - 5;
                    if (more > 0)
                        sb.AppendLine($"    ...(还有 {more} 个子目录)");
                }
                catch (Exception)
                {
                }
            }
            if (dirs.Length > 30)
                sb.AppendLine($"  ...(还有 {dirs.Length - 30} 个目录)");

            if (files.Length != 0)
            {
                sb.AppendLine();
                sb.AppendLine($"  根目录文件: {files.Length} 个");
                foreach (var f in files.OrderBy(x => x).Take(10))
                    sb.AppendLine($"    - {Path.GetFileName(f)}");
                if (files.Length > 10)
                    sb.AppendLine($"    ...(还有 {files.Length - 10} 个)");
            }

            sb.AppendLine();
            sb.AppendLine("> 用 mode='flat' 查看完整列表");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Prints every subdirectory and file sorted by full path, with sizes for files. An "empty
        /// directory" line is printed only when both lists are empty.
        /// </summary>
        private static string ListDirFlat(string root, string[] dirs, string[] files)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## {root}");
            sb.AppendLine();

            if (dirs.Length != 0)
            {
                sb.AppendLine($"### 目录 ({dirs.Length})");
                foreach (var d in dirs.OrderBy(x => x))
                    sb.AppendLine($"  {Path.GetFileName(d)}");
                sb.AppendLine();
            }

            if (files.Length != 0)
            {
                sb.AppendLine($"### 文件 ({files.Length})");
                foreach (var f in files.OrderBy(x => x))
                    sb.AppendLine($"  {Path.GetFileName(f)} ({FormatSize(new FileInfo(f).Length)})");
            }

            if (dirs.Length == 0 && files.Length == 0)
                sb.AppendLine("  (空目录)");

            return sb.ToString().TrimEnd();
        }

        // ── fs_section ───────────────────────────────────────────────────────

        private static string HandleSection(Dictionary<string, JsonElement> args)
        {
            var filePath = ChatAgentToolService.GetStr(args, "filepath");
            // The heading is trimmed and defaults to empty, which selects the listing branch
            // below.
            var heading = ChatAgentToolService.GetStr(args, "heading")?.Trim() ?? "";
            var content = ChatAgentToolService.GetStr(args, "content") ?? "";
            var modeRaw = ChatAgentToolService.GetStr(args, "mode");
            // Omitting mode means replace, but modeGiven keeps track of whether the caller
            // actually asked for it. That distinction matters only in the listing branch.
            var mode = string.IsNullOrWhiteSpace(modeRaw) ? "replace" : modeRaw.Trim().ToLowerInvariant();
            var modeGiven = !string.IsNullOrWhiteSpace(modeRaw);
            // dry_run is true only for the case-insensitive text "true". It is honoured only by
            // replace.
            var dryRun = string.Equals(ChatAgentToolService.GetStr(args, "dry_run"), "true", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(filePath))
                return ChatAgentToolService.ToolError("filepath 不能为空");

            var resolved = ResolvePathFullAccess(filePath);
            if (resolved == null)
                return ChatAgentToolService.ToolError(
                    FsErrorCodes.Wrap("PATH_OUTSIDE_WORKSPACE", "路径不合法。不得包含 .. 路径穿越。"));

            // The .md check runs on the resolved path, so a relative "notes.md" passes and
            // "notes.txt" is refused before any file access.
            if (!resolved.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                return ChatAgentToolService.ToolError("fs_section 仅支持 .md 文件");

            // 列出标题
            if (string.IsNullOrWhiteSpace(heading) || heading == "_list")
            {
                // A write mode with no heading is rejected only when the caller named the mode. An
                // omitted mode falls through to listing even though it defaults to replace.
                if (modeGiven && mode is "append" or "replace" or "insert")
                    return FsErrorCodes.Wrap("INVALID_PARAM", $"mode={mode} 需要 heading；只查看标题请用 mode=read 或省略 mode");

                if (!File.Exists(resolved))
                    return FsErrorCodes.Wrap("NOT_FOUND", $"文件不存在: {filePath}");

                // Only level-2 and level-3 lines are listed, and each needs a space after the
                // hashes. Level-1 headings are not listed.
                var headings = File.ReadAllLines(resolved, Encoding.UTF8)
                    .Where(l => l.StartsWith("## ") || l.StartsWith("### "))
                    .Select(l => l.Trim())
                    .ToList();
                if (headings.Count == 0)
                    return filePath + " 中暂无标题";
                return filePath + " 的标题列表：\n" + string.Join("\n", headings.Select(h => "- " + h));
            }

            // Only insert can create a missing file. The new file holds just the heading, a blank
            // line and the content.
            if (!File.Exists(resolved))
            {
                if (mode == "insert")
                {
                    if (string.IsNullOrWhiteSpace(content))
                        return FsErrorCodes.Wrap("INVALID_PARAM", "insert 的 content 不能为空");

                    var sbNew = new StringBuilder();
                    sbNew.AppendLine($"## {heading}");
                    sbNew.AppendLine();
                    sbNew.AppendLine(content);
                    File.WriteAllText(resolved, sbNew.ToString(), Encoding.UTF8);
                    WriteLedger.Record(resolved, "fs_section_insert");
                    ToolResultCache.Shared.Invalidate("fs_read");
                    WorkspaceService.ScheduleSummaryUpdate();
                    return $"已创建章节：{heading}（新文件 {resolved}）";
                }
                return FsErrorCodes.Wrap("NOT_FOUND", $"文件不存在: {filePath}（可用 mode=insert 创建）");
            }

            try
            {
                // The whole file is read and written as UTF-8, and every write mode rewrites the
                // entire file.
                var text = File.ReadAllText(resolved, Encoding.UTF8);
                var marker = "## " + heading;
                // The heading must fill the whole line, ignoring trailing spaces, tabs or a CR. So
                // "## Intro" matches "## Intro  " but not "## Introduction". Only the first
                // matching line is used.
                var headingMatch = Regex.Match(text, "^" + Regex.Escape(marker) + @"[ \t]*\r?$", RegexOptions.Multiline);
                var idx = headingMatch.Success ? headingMatch.Index : -1;

                switch (mode)
                {
                    case "read":
                    {
                        if (idx < 0)
                            return ChatAgentToolService.ToolError($"未找到 ## {heading} 章节");
                        // start points just past the heading text, so the section body begins with
                        // the rest of that line. FindSectionEnd then finds the next level-1 or
                        // level-2 heading, and a missing one means end of file.
                        var start = idx + marker.Length;
                        var end = FindSectionEnd(text, start);
                        if (end < 0) end = text.Length;
                        return text.Substring(start, end - start).Trim();
                    }

                    case "replace":
                    {
                        // Blank content is refused rather than clearing the section, so clearing
                        // needs an explicit placeholder string.
                        if (string.IsNullOrWhiteSpace(content))
                            return ChatAgentToolService.ToolError("content 为空将清空章节内容。如确实要清空请传 content='(空)'，或使用 fs_edit 精确删除。不确定效果时先用 mode=read 查看当前内容");
                        if (idx < 0)
                            return ChatAgentToolService.ToolError($"未找到 ## {heading} 章节。可用 mode=insert 新建或 mode=append 追加");
                        // The preview shows at most 500 characters of the new content and writes
                        // nothing.
                        if (dryRun)
                            return $"[预览] ## {heading} 将被替换为:\n" + content.Substring(0, Math.Min(500, content.Length))
                                + (content.Length > 500 ? $"\n...(共{content.Length}字符)" : "");

                        var start = idx + marker.Length;
                        var end = FindSectionEnd(text, start);
                        if (end < 0) end = text.Length;
                        // Everything from the end of the heading text to the next heading is
                        // replaced, including trailing spaces on the heading line. For example,
                        // "## A\nold\n## B" becomes "## A\n\nnew\n\n## B".
                        text = text.Substring(0, idx + marker.Length) + "\n\n" + content + "\n" + text.Substring(end);

                        // The snapshot is taken before the write. It returns a version number only
                        // for files under versioning, and that number is what the reply offers for
                        // rollback.
                        var snapshot = FileVersionStore.SnapshotIfVersioned(resolved, "fs_section_replace");
                        File.WriteAllText(resolved, text, Encoding.UTF8);
                        WriteLedger.Record(resolved, "fs_section_replace");
                        ToolResultCache.Shared.Invalidate("fs_read");
                        WorkspaceService.ScheduleSummaryUpdate();
                        return $"已替换章节：{heading}" + (snapshot.HasValue ? $"（写前快照 v{snapshot}，fs_versions 可回滚）" : "");
                    }

                    case "append":
                    {
                        if (string.IsNullOrWhiteSpace(content))
                            return FsErrorCodes.Wrap("INVALID_PARAM", "append 的 content 不能为空");

                        if (idx < 0)
                        {
                            // When the heading is missing, only the content is appended at the end
                            // of the file; no heading is created for it.
                            var appended = text.TrimEnd() + "\n\n" + content + "\n";
                            var snapshotEof = FileVersionStore.SnapshotIfVersioned(resolved, "fs_section_append");
                            File.WriteAllText(resolved, appended, Encoding.UTF8);
                            WriteLedger.Record(resolved, "fs_section_append");
                            ToolResultCache.Shared.Invalidate("fs_read");
                            WorkspaceService.ScheduleSummaryUpdate();
                            return $"## {heading} 不存在，已追加到文件末尾：{resolved}"
                                + (snapshotEof.HasValue ? $"（写前快照 v{snapshotEof}，fs_versions 可回滚）" : "");
                        }

                        var start = idx + marker.Length;
                        var end = FindSectionEnd(text, start);
                        if (end < 0) end = text.Length;
                        // New content goes just before the newline that starts the next heading.
                        // For example, "## A\nx\n## B" becomes "## A\nx\nnew\n\n## B".
                        text = text.Substring(0, end) + "\n" + content + "\n" + text.Substring(end);

                        var snapshot = FileVersionStore.SnapshotIfVersioned(resolved, "fs_section_append");
                        File.WriteAllText(resolved, text, Encoding.UTF8);
                        WriteLedger.Record(resolved, "fs_section_append");
                        ToolResultCache.Shared.Invalidate("fs_read");
                        WorkspaceService.ScheduleSummaryUpdate();
                        return $"已追加到章节 ## {heading} 末尾" + (snapshot.HasValue ? $"（写前快照 v{snapshot}，fs_versions 可回滚）" : "");
                    }

                    case "insert":
                    {
                        if (string.IsNullOrWhiteSpace(content))
                            return FsErrorCodes.Wrap("INVALID_PARAM", "insert 的 content 不能为空");
                        if (idx >= 0)
                            return ChatAgentToolService.ToolError($"## {heading} 已存在。请使用 mode=replace 或换个标题");

                        // Insert always adds the new section at the end of the file, after
                        // trimming trailing whitespace, never next to related sections.
                        var inserted = text.TrimEnd() + "\n\n## " + heading + "\n\n" + content + "\n";
                        var snapshot = FileVersionStore.SnapshotIfVersioned(resolved, "fs_section_insert");
                        File.WriteAllText(resolved, inserted, Encoding.UTF8);
                        WriteLedger.Record(resolved, "fs_section_insert");
                        ToolResultCache.Shared.Invalidate("fs_read");
                        WorkspaceService.ScheduleSummaryUpdate();
                        return $"已新增章节：{heading}" + (snapshot.HasValue ? $"（写前快照 v{snapshot}，fs_versions 可回滚）" : "");
                    }

                    default:
                        return ChatAgentToolService.ToolError($"未知模式 {mode}，支持 read/replace/append/insert");
                }
            }
            catch (Exception ex)
            {
                return "章节操作失败：" + ex.Message;
            }
        }

        // ── 路径解析 ─────────────────────────────────────────────────────────

        internal static string? ResolvePath(string relativeOrAbsolutePath)
        {
            // Strict resolver used by fs_read for relative paths. Both absolute and relative
            // results must lie under the base root. Relative input is rejected outright when
            // PathSecurity reports traversal.
            if (string.IsNullOrWhiteSpace(relativeOrAbsolutePath))
                return null;

            // Containment is checked against the base root, not the project folder, so a relative
            // path may resolve anywhere below the workspace root.
            var root = AllowedRootPath ?? WorkspaceService.GetWorkspaceDir();

            if (Path.IsPathRooted(relativeOrAbsolutePath))
            {
                var full = Path.GetFullPath(relativeOrAbsolutePath);
                return AcademicPaperAssistant.Services.Agent.Runtime.PathContainment.IsUnder(root, full) ? full : null;
            }

            if (PathSecurity.HasTraversal(relativeOrAbsolutePath))
                return null;

            var effectiveRoot = GetEffectiveRoot();
            // Creating the effective root means that a first read in a new project makes its
            // folder, even when the target file is then reported missing.
            Directory.CreateDirectory(effectiveRoot);
            var combined = Path.GetFullPath(Path.Combine(effectiveRoot, relativeOrAbsolutePath));
            // GetFullPath normalises the combined path before the check, so the check sees the
            // final location.
            if (!AcademicPaperAssistant.Services.Agent.Runtime.PathContainment.IsUnder(root, combined))
                return null;
            return combined;
        }

        internal static string? ResolvePathFullAccess(string relativeOrAbsolutePath)
        {
            // Lenient resolver used by fs_ls and fs_section. It rejects blank input and traversal,
            // anchors relative paths at the effective root, and turns any exception from path
            // normalisation into null.
            if (string.IsNullOrWhiteSpace(relativeOrAbsolutePath))
                return null;

            if (PathSecurity.HasTraversal(relativeOrAbsolutePath))
                return null;

            try
            {
                if (Path.IsPathRooted(relativeOrAbsolutePath))
                    return Path.GetFullPath(relativeOrAbsolutePath);

                var effectiveRoot = GetEffectiveRoot();
                Directory.CreateDirectory(effectiveRoot);
                return Path.GetFullPath(Path.Combine(effectiveRoot, relativeOrAbsolutePath));
            }
            catch
            {
                return null;
            }
        }

        internal static string? ResolveRoot(string? subPath)
        {
            // Resolves the search root for fs_glob and fs_grep. With no subpath it is the base
            // root itself, not the project folder.
            var root = AllowedRootPath ?? WorkspaceService.GetWorkspaceDir();

            if (!string.IsNullOrWhiteSpace(subPath))
            {
                if (PathSecurity.HasTraversal(subPath))
                    return null;

                var effectiveRoot = GetEffectiveRoot();
                // Absolute subpaths are accepted as given and relative ones are anchored at the
                // effective root. Both must still fall under the base root.
                var full = Path.IsPathRooted(subPath)
                    ? Path.GetFullPath(subPath)
                    : Path.GetFullPath(Path.Combine(effectiveRoot, subPath));
                if (!AcademicPaperAssistant.Services.Agent.Runtime.PathContainment.IsUnder(root, full))
                    return null;
                return full;
            }

            return root;
        }

        internal static List<string> FindFiles(string root, string pattern)
        {
            var result = new List<string>();
            var option = pattern.Contains("**") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var filePattern = pattern.Replace("**/", "").Replace("**", "");

            // Without wildcards the pattern is tried as a directory (its top-level files), then as
            // an exact file, and finally as a substring. For example, "README" becomes "*README*".
            if (filePattern.Contains('*') || filePattern.Contains('?'))
            {
                result.AddRange(Directory.GetFiles(root, filePattern, option));
            }
            else
            {
                var candidate = Path.Combine(root, pattern);
                if (Directory.Exists(candidate))
                    result.AddRange(Directory.GetFiles(candidate, "*.*", SearchOption.TopDirectoryOnly));
                else if (File.Exists(candidate))
                    result.Add(candidate);
                else
                    result.AddRange(Directory.GetFiles(root, "*" + pattern + "*", option));
            }
            return result;
        }

        private static int FindSectionEnd(string text, int startPos)
        {
            // The search is for a newline followed by "## " or "# ", so "### " subsections stay
            // inside the section. The returned index is that newline, so the caller's slice ends
            // just before it. Returns -1 when no later heading exists.
            var nextH2 = text.IndexOf("\n## ", startPos, StringComparison.Ordinal);
            var nextH1 = text.IndexOf("\n# ", startPos, StringComparison.Ordinal);
            if (nextH2 >= 0 && nextH1 >= 0) return Math.Min(nextH2, nextH1);
            if (nextH2 >= 0) return nextH2;
            if (nextH1 >= 0) return nextH1;
            return -1;
        }

        internal static string FormatSize(long bytes)
        {
            // Uses binary units with one decimal place. For example, 500 gives "500B", 1536 gives
            // "1.5KB", and 3,145,728 gives "3.0MB".
            if (bytes < 1024) return $"{bytes}B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1}KB";
            return $"{bytes / (1024.0 * 1024.0):F1}MB";
        }
    }
}
