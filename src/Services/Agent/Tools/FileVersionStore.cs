/*
 * Keeps copies of files taken before they are overwritten or deleted, so earlier states can be
 * listed, compared line by line, or copied back. Each file gets its own folder under a shared data
 * folder, and an index.json in that folder lists its entries. Snapshot copies the file, adds an
 * entry and trims old ones. ListVersions, Diff and Restore all find the folder through DirFor and
 * read the index through LoadIndex. Diff compares texts with LineDiff, which uses LcsOps, and
 * Restore snapshots the current state before copying an old one back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 按文件的版本快照（工具栏「文件」标签展示）。
/// 触发点：fs_write 覆盖 / fs_edit / fs_section / fs_merge 写入前。
/// 存于数据目录 file_versions/&lt;文件名_路径哈希&gt;/，每个文件最多 10 个版本。
/// </summary>
public static class FileVersionStore
{
    /// <summary>
    /// Text extensions, matched without regard to case. IsVersioned accepts either set, and
    /// Snapshot uses the binary set to pick the smaller cap and the size limit.
    /// </summary>
    public static readonly HashSet<string> VersionedExt = new(StringComparer.OrdinalIgnoreCase)
    { ".md", ".txt", ".json", ".xml", ".yaml", ".yml", ".csv", ".cs", ".py", ".js", ".ts",
      ".tex", ".bib", ".html", ".css", ".drawio", ".svg", ".ipynb" };
    /// <summary>图片等二进制可改写资产：快照上限更严（体积大），且单文件超限跳过快照。</summary>
    public static readonly HashSet<string> BinaryVersionedExt = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".ico" };
    /// <summary>
    /// Each count includes the oldest kept entry, which trimming never drops.
    /// </summary>
    public const int MaxVersionsPerFile = 10;
    public const int MaxBinaryVersionsPerFile = 3;
    /// <summary>
    /// 50 MiB, or 52,428,800 bytes; larger binary files are not copied at all.
    /// </summary>
    private const long MaxBinarySnapshotBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Worked out once, when the class is first used; every version folder sits under it.
    /// </summary>
    private static readonly string Root = DataDirConfig.EnsureDir("file_versions");
    private static readonly JsonSerializerOptions IndexJson = new() { WriteIndented = true };

    /// <summary>
    /// Maps a path to its version folder: at most 24 letters or digits from the file name (or
    /// "file" if none), an underscore, then the first 12 hex characters of a SHA-1 of the
    /// lowercased full path. For example "My Paper.md" gives "MyPaper_" plus 12 hex digits, and
    /// paths differing only in case share one folder.
    /// </summary>
    private static string DirFor(string path)
    {
        var full = Path.GetFullPath(path);
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(full.ToLowerInvariant()))).Substring(0, 12);
        var name = new string(Path.GetFileNameWithoutExtension(full).Where(char.IsLetterOrDigit).Take(24).ToArray());
        return Path.Combine(Root, (name.Length > 0 ? name : "file") + "_" + hash);
    }

    /// <returns>新快照的版本号 seq，失败或跳过返回 null。</returns>
    public static int? Snapshot(string path, string op)
    {
        // Any exception makes this return null, so a failed copy never stops the write that called
        // it.
        try
        {
            // No file means there is nothing to save, for example when the call comes before a
            // first write.
            if (!File.Exists(path)) return null;
            var ext = Path.GetExtension(path);
            var binary = BinaryVersionedExt.Contains(ext);
            if (binary && new FileInfo(path).Length > MaxBinarySnapshotBytes) return null;
            var vdir = DirFor(path);
            Directory.CreateDirectory(vdir);
            var index = LoadIndex(vdir);
            // Numbers come from the highest seq plus one, not from the count, so they keep rising
            // after trimming removes entries; an empty index starts at 1.
            var seq = index.Count > 0 ? index.Max(e => e.seq) + 1 : 1;
            var now = DateTime.Now;
            // With seq 4, op "fs_edit" and ".md" this gives "v004_fs_edit_" plus the timestamp and
            // ".md". The op text goes into the file name as it is.
            var stem = $"v{seq:D3}_{op}_{now:yyyyMMdd_HHmmss}{ext}";
            File.Copy(path, Path.Combine(vdir, stem), overwrite: true);
            index.Add(new Entry { seq = seq, file = stem, op = op,
                time = now.ToString("yyyy-MM-dd HH:mm:ss"), size = new FileInfo(path).Length, source = Path.GetFullPath(path) });
            // For a text file with 11 entries, Skip(11 - 9) keeps the newest 9, and index[0] is
            // added back, giving 10. For binary files the oldest plus the newest 2 are kept.
            var keep = binary ? MaxBinaryVersionsPerFile : MaxVersionsPerFile;
            if (index.Count > keep)
            {
                var drop = index.Skip(index.Count - (keep - 1)).Select(e => e.seq).ToHashSet(); // 保留首个+最近的
                var keepKeys = new HashSet<int> { index[0].seq };
                foreach (var k in drop) keepKeys.Add(k);
                // A copy that cannot be deleted stays on disk, but its entry is still removed from
                // the index.
                foreach (var e in index.Where(e => !keepKeys.Contains(e.seq)))
                    try { File.Delete(Path.Combine(vdir, e.file)); } catch { }
                index = index.Where(e => keepKeys.Contains(e.seq)).ToList();
            }
            // The index is written only after trimming, so it lists only the entries that were
            // kept.
            File.WriteAllText(Path.Combine(vdir, "index.json"), JsonSerializer.Serialize(index, IndexJson), Encoding.UTF8);
            return seq;
        }
        catch { return null; } // 快照失败不阻断写操作
    }

    /// <summary>仅可版本化（文本 + 图片等二进制资产）扩展名才快照，避免垃圾版本。</summary>
    public static int? SnapshotIfVersioned(string path, string op) =>
        IsVersioned(path) ? Snapshot(path, op) : null;

    /// <summary>
    /// A path with no extension is never versioned.
    /// </summary>
    public static bool IsVersioned(string path)
    {
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && (VersionedExt.Contains(ext) || BinaryVersionedExt.Contains(ext));
    }

    /// <summary>
    /// A missing or unreadable index gives an empty list, so callers act as if the file has no
    /// versions.
    /// </summary>
    private static List<Entry> LoadIndex(string vdir)
    {
        try
        {
            var ip = Path.Combine(vdir, "index.json");
            if (File.Exists(ip)) return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(ip, Encoding.UTF8)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>列出版本（按版本号顺序）。供 fs_versions list 查询。</summary>
    public static string ListVersions(string path)
    {
        // Sizes use integer division, so copies under 1024 bytes show as 0KB.
        var index = LoadIndex(DirFor(path));
        if (index.Count == 0) return "该文件尚无版本快照（快照在 fs_write/fs_edit/fs_section/fs_merge/fs_cp/fs_mv/fs_delete 覆盖或删除前自动保存）";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"共 {index.Count} 个版本快照（当前文件 = current）:");
        foreach (var e in index)
            sb.AppendLine($"- v{e.seq:D3}  {e.time}  写前快照: {e.op}  ({e.size / 1024}KB)");
        sb.Append("对比: fs_versions action=diff 传 a,b | 回滚: fs_versions action=restore 传 version");
        return sb.ToString();
    }

    /// <summary>解析版本引用（"current" 或 3 / v003）→ 行数组，无效引用返回 null。</summary>
    private static (string[] lines, string label)? ResolveVersion(string path, string refOrCurrent)
    {
        // An empty reference or "current" reads the live file, not a copy.
        var r = (refOrCurrent ?? "").Trim();
        if (r.Length == 0 || r.Equals("current", StringComparison.OrdinalIgnoreCase))
            return (File.ReadAllLines(path, Encoding.UTF8), "current");
        // Only the digits count, so "v003", "003" and "3" all find seq 3.
        var digits = new string(r.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;
        var vdir = DirFor(path);
        var e = LoadIndex(vdir).FirstOrDefault(x => x.seq == int.Parse(digits));
        if (e == null) return null;
        var sp = Path.Combine(vdir, e.file);
        return File.Exists(sp) ? (File.ReadAllLines(sp, Encoding.UTF8), $"v{e.seq:D3}") : null;
    }

    /// <summary>两版本文本差异摘要（行级）。a 缺省或无效时=最早快照；b 缺省=current。</summary>
    public static string Diff(string path, string? a, string? b, int maxChanges = 30)
    {
        // Binary files are turned away before any lines are read.
        var ext = Path.GetExtension(path);
        if (BinaryVersionedExt.Contains(ext))
            return Path.GetFileName(path) + " 是图片等二进制文件，不做逐行对比。被覆盖的原件用 fs_versions action=restore 传 version 找回（覆盖前已自动快照）";
        b ??= "current";
        (string[] lines, string label)? A = string.IsNullOrWhiteSpace(a) ? null : ResolveVersion(path, a!);
        if (A == null)
        {
            var idx = LoadIndex(DirFor(path));
            if (idx.Count == 0) return "该文件尚无版本快照，无法对比（快照在覆写前自动保存）";
            // If a is missing or does not resolve, the comparison falls back to the oldest entry still kept.
            A = ResolveVersion(path, idx[0].seq.ToString());                      // a 缺省/无效 → 最早快照
        }
        var B = ResolveVersion(path, b);
        if (B == null) return $"版本引用无效（a={a} / b={b}），用 fs_versions action=list 查看可用版本号";
        var (al, aLabel) = A.Value;
        var (bl, bLabel) = B.Value;
        // The hunk indices from LineDiff point into al and bl, so the printed line numbers are
        // 1-based positions in the whole text.
        var (ins, del, mod, hunks) = LineDiff(al, bl);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"差异 {aLabel} → {bLabel}: 新增 {ins} / 删除 {del} / 修改 {mod} 行（行数 {al.Length} → {bl.Length}）");
        // shown counts printed lines across all hunks, not hunks, so one large hunk can use up the
        // whole maxChanges allowance.
        int shown = 0;
        foreach (var (tag, i1, i2, j1, j2) in hunks)
        {
            if (shown >= maxChanges) { sb.AppendLine("… 差异过多，传 max_changes=N 查看全部"); break; }
            if (tag == "delete") { for (int i = i1; i < i2 && shown < maxChanges; i++, shown++) sb.AppendLine($"- [{i + 1}] 删: {Cut(al[i])}"); }
            else if (tag == "insert") { for (int j = j1; j < j2 && shown < maxChanges; j++, shown++) sb.AppendLine($"+ [{j + 1}] 增: {Cut(bl[j])}"); }
            else // replace
            {
                // Pairs old and new lines by position; where one side is longer, the other side
                // prints as empty. The number shown is the line number on the new side.
                for (int k = 0; k < Math.Max(i2 - i1, j2 - j1) && shown < maxChanges; k++, shown++)
                {
                    var o = i1 + k < i2 ? Cut(al[i1 + k]) : "";
                    var n = j1 + k < j2 ? Cut(bl[j1 + k]) : "";
                    sb.AppendLine($"~ [{j1 + k + 1}] 改: {o} → {n}");
                }
            }
        }
        // No hunks only when the trimmed middle parts are both empty.
        if (hunks.Count == 0) sb.Append("无文本差异");
        return sb.ToString();
    }

    /// <summary>回滚到指定版本（覆写前先给当前状态落一份快照，可再 restore 回来）。</summary>
    public static string Restore(string path, string? version)
    {
        var vdir = DirFor(path);
        // The index is read before the undo snapshot below. It therefore lacks the undo entry and
        // can still list copies that this snapshot's trimming has deleted; the file check further
        // down catches such a target.
        var index = LoadIndex(vdir);
        if (index.Count == 0) return ChatAgentToolService.ToolError("该文件尚无版本快照，无法回滚（快照在覆盖/删除前自动保存）");
        var exists = File.Exists(path);
        var undo = exists ? Snapshot(path, "fs_versions_restore") : null;   // 回滚前落一份当前态；原件已失则跳过
        // Restoring stops if the current contents could not be saved first, so they are never
        // overwritten without a copy.
        if (exists && undo == null) return ChatAgentToolService.ToolError("回滚前快照失败（磁盘/权限问题），为安全已中止回滚");
        Entry? target;
        var r = (version ?? "").Trim();
        var digits = new string(r.Where(char.IsDigit).ToArray());
        if (digits.Length > 0)
        {
            target = index.FirstOrDefault(e => e.seq == int.Parse(digits));
            if (target == null) return ChatAgentToolService.ToolError($"版本 v{digits} 不存在，用 fs_versions action=list 查看可用版本");
        }
        else
        {
            var candidates = index.Where(e => undo == null || e.seq != undo.Value).ToList();
            if (candidates.Count == 0) return ChatAgentToolService.ToolError("只有当前状态一个快照，无可回滚的历史版本");
            // With no version given, the last listed entry is chosen, which is the copy taken
            // before the most recent write.
            target = candidates[^1];   // 末个非回滚前快照 = 最近一次覆写前的状态
        }
        var src = Path.Combine(vdir, target.file);
        if (!File.Exists(src)) return ChatAgentToolService.ToolError($"版本文件缺失: {target.file}");
        try
        {
            // Recreates the parent folder in case it was removed together with the file.
            var dir = Path.GetDirectoryName(path); if (dir != null) Directory.CreateDirectory(dir);
            File.Copy(src, path, overwrite: true);
            // Both calls run only after the copy succeeds; if the copy throws, neither runs and an
            // error is returned.
            ToolResultCache.Shared.Invalidate("fs_read");
            WriteLedger.Record(path, "fs_versions:restore");
            return $"✅ 已回滚到 v{target.seq:D3}（{target.time}，写前快照: {target.op}）。"
                 + (undo != null ? $"回滚前状态已存为 v{undo:D3}，如需撤销再 restore 该版本。" : "此前文件不存在（被删除或从未写出），本次是把快照内容原样写回。");
        }
        catch (Exception ex) { return ChatAgentToolService.ToolError("回滚失败: " + ex.Message); }
    }

    // ---- 行级 diff（LCS + 公共前后缀裁剪；避免全量 LCS 内存爆炸）----
    private static (int ins, int del, int mod, List<(string tag, int i1, int i2, int j1, int j2)> hunks) LineDiff(string[] a, string[] b)
    {
        // The suffix scan is bounded by the length left after the prefix, so the two never
        // overlap. For a = [x,y,z] and b = [x,z]: pre = 1, suf = 1, the middles are [y] and [],
        // and the result is one delete hunk (1,2,1,1).
        int pre = 0; while (pre < Math.Min(a.Length, b.Length) && a[pre] == b[pre]) pre++;
        int suf = 0; while (suf < Math.Min(a.Length, b.Length) - pre && a[a.Length - 1 - suf] == b[b.Length - 1 - suf]) suf++;
        var am = a.Skip(pre).Take(a.Length - pre - suf).ToList();
        var bm = b.Skip(pre).Take(b.Length - pre - suf).ToList();
        var hunks = new List<(string, int, int, int, int)>();
        int ins = 0, del = 0, mod = 0;
        if (am.Count == 0 && bm.Count == 0) return (0, 0, 0, hunks);
        if (am.Count == 0) { hunks.Add(("insert", pre, pre, pre, pre + bm.Count)); return (bm.Count, 0, 0, hunks); }
        if (bm.Count == 0) { hunks.Add(("delete", pre, pre + am.Count, pre, pre)); return (0, am.Count, 0, hunks); }
        // The LCS table needs (n+1)(m+1) ints. Past four million cells, for example 2001 × 2000
        // lines, the whole middle is reported as one replace hunk counted as max(n, m) modified
        // lines.
        if ((long)am.Count * bm.Count > 4_000_000)         // 极端大差异：粗算
        { hunks.Add(("replace", pre, pre + am.Count, pre, pre + bm.Count)); return (0, 0, Math.Max(am.Count, bm.Count), hunks); }

        var ops = LcsOps(am, bm);                          // 折叠 hunk
        // The indices start at pre so that hunks refer to positions in the full arrays, not in the
        // trimmed middles.
        int i = pre, j = pre;
        foreach (var (tag, n) in ops)
        {
            if (tag == "=") { i += n; j += n; continue; }
            if (tag == "-") { hunks.Add(("delete", i, i + n, j, j)); del += n; i += n; }
            else { hunks.Add(("insert", i, i, j, j + n)); ins += n; j += n; }
        }
        // delete→insert 相邻折叠为 replace（计 mod，减重算新增/删除）
        var merged = new List<(string, int, int, int, int)>();
        for (int h = 0; h < hunks.Count; h++)
        {
            var cur = hunks[h];
            // Only a delete followed directly by an insert at the same position is merged. For
            // example delete(5,7,5,5) and insert(7,7,5,8) become replace(5,7,5,8), which adds 3 to
            // mod, takes 2 from del and takes 3 from ins.
            if (cur.Item1 == "delete" && h + 1 < hunks.Count && hunks[h + 1].Item1 == "insert"
                && cur.Item4 == cur.Item5 && hunks[h + 1].Item2 == cur.Item3 && hunks[h + 1].Item4 == cur.Item4)
            {
                var ins2 = hunks[h + 1];
                merged.Add(("replace", cur.Item2, cur.Item3, ins2.Item4, ins2.Item5));
                mod += Math.Max(cur.Item3 - cur.Item2, ins2.Item5 - ins2.Item4);
                del -= (cur.Item3 - cur.Item2); ins -= (ins2.Item5 - ins2.Item4);
                h++;
            }
            else merged.Add(cur);
        }
        return (ins, del, mod, merged);
    }

    private static List<(string tag, int n)> LcsOps(List<string> a, List<string> b)
    {
        int n = a.Count, m = b.Count;
        var dp = new int[n + 1, m + 1];
        // dp[i,j] is the length of the longest common subsequence of a[i..] and b[j..], filled in
        // from the end so each cell can use the cells after it.
        for (int i = n - 1; i >= 0; i--) for (int j = m - 1; j >= 0; j--)
                dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
        var result = new List<(string tag, int n)>();
        // Flush joins a step onto the last run if the tags match, so the result holds runs such as
        // ("=",3), ("-",2).
        void Flush(string tag, int c) { if (c <= 0) return; if (result.Count > 0 && result[^1].tag == tag) result[^1] = (tag, result[^1].n + c); else result.Add((tag, c)); }
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            // On a tie the walk deletes before it inserts, so a changed line comes out as "-" then
            // "+", the order the replace merge in LineDiff looks for.
            if (a[x] == b[y]) { Flush("=", 1); x++; y++; }
            else if (dp[x + 1, y] >= dp[x, y + 1]) { Flush("-", 1); x++; }
            else { Flush("+", 1); y++; }
        }
        // Whatever is left on either side after the other side runs out becomes one trailing
        // delete or insert run.
        if (x < n) Flush("-", n - x);
        if (y < m) Flush("+", m - y);
        return result;
    }

    /// <summary>
    /// Removes trailing whitespace and shortens lines to 60 characters plus an ellipsis for
    /// display.
    /// </summary>
    private static string Cut(string s) { s = s.TrimEnd(); return s.Length > 60 ? s[..60] + "…" : s; }

    /// <summary>
    /// One index.json record. The lowercase property names are the JSON keys; file is the copy's
    /// name inside the version folder, and source is the full path it was copied from.
    /// </summary>
    private class Entry
    {
        public int seq { get; set; }
        public string file { get; set; } = "";
        public string op { get; set; } = "";
        public string time { get; set; } = "";
        public long size { get; set; }
        public string source { get; set; } = "";
    }
}
