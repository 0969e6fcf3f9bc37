/*
 * Turns memory text into fingerprints: a SHA-256 prefix of normalized text for exact
 * deduplication, a readable key built from leading words plus a hash suffix, and 3-gram sets
 * compared by Jaccard ratio for near-duplicate and conflict checks. Every path first runs
 * Normalize, so spacing, punctuation and letter case never change a hash or a score. Similarity
 * builds both gram sets on each call, while Grams plus Jaccard let a caller build each set once
 * and reuse it across many pairs.
 */
using System.Security.Cryptography;
using System.Text;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆内容哈希（去重）与相似度（冲突检测）
/// </summary>
public static class MemoryHash
{
    /// <summary>内容哈希：标准化后取 SHA-256 前 16 位 hex</summary>
    public static string ContentHash(string? content)
    {
        string norm = Normalize(content);
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(norm));
        // SHA-256 gives 64 uppercase hex characters; keeping 16 of them, lowercased, leaves a
        // 64-bit fingerprint.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// 由类型+内容稳定生成记忆 key（key 为空时自动生成）。
    /// 取内容前 60 字中的主要词（中文 2-6 字词，没有时取英文 3-20 字母词），按出现顺序取前 3 个拼接
    /// + 内容哈希 6 位后缀，内容变则 key 变。
    /// </summary>
    public static string BuildKey(string? type, string content)
    {
        string head = content.Length > 60 ? content[..60] : content;
        // The Why and How-to-apply markers of feedback entries are stripped so they never become
        // key words.
        head = System.Text.RegularExpressions.Regex.Replace(head, @"\*\*Why:\*\*|\*\*How.to.apply:\*\*", "");
        var words = new List<string>();
        // Greedy matching splits long Chinese runs into pieces of at most 6 characters: for type
        // feedback and content 导师要求参考文献用APA格式 the words are 导师要求参考, 文献用 and 格式, giving
        // fb-导师要求参考-文献用-格式 plus a dash and 6 hash characters.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(head, @"[\u4e00-\u9fff]{2,6}"))
            words.Add(m.Value);
        if (words.Count == 0)
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(head, @"[a-zA-Z]{3,20}"))
                words.Add(m.Value.ToLowerInvariant());
        string kind = type switch
        {
            "preference" => "prefer", "feedback" => "fb", "soul" => "soul",
            "episode" => "ep", "skill" => "skill", "lesson" => "lesson",
            "profile" => "user", _ => "fact",
        };
        // Content with no Chinese run and no English word of at least 3 letters gets the topic
        // auto.
        string topic = words.Count > 0 ? string.Join("-", words.GetRange(0, Math.Min(3, words.Count))) : "auto";
        string key = kind + "-" + topic;
        // The trim happens before the suffix is added, so a key is at most 67 characters and
        // always ends with the hash.
        if (key.Length > 60) key = key[..60];
        string hash = ContentHash(content)[..6];
        return key + "-" + hash;
    }

    /// <summary>
    /// 标准化：只保留字母数字和 CJK，全部小写 — 去掉所有空白/换行/标点。
    /// 这样 "ML 论文再试一次" 和 "ML 论文 再试一次" 指纹一致。
    /// </summary>
    public static string Normalize(string content)
    {
        var sb = new StringBuilder(content.Length);
        foreach (char c in content)
        {
            // Letters and digits of any script are kept and lowercased, so "ML 论文 再试一次" becomes
            // "ml论文再试一次".
            if (char.IsLetterOrDigit(c) || (c >= '\u4e00' && c <= '\u9fff'))
                sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// 归一化内容的 3-gram 序列相似度。<b>只看内容本身</b>，不碰其他行的任何东西。
    /// 短内容（归一化后少于 4 字符）返回 0 — 短串误判率太高。
    /// </summary>
    public static double Similarity(string? a, string? b)
    {
        string na = Normalize(a);
        string nb = Normalize(b);
        if (na.Length < 4 || nb.Length < 4) return 0;
        if (na == nb) return 1.0;

        var sa = Ngrams(na, 3);
        var sb = Ngrams(nb, 3);
        int inter = 0;
        foreach (var g in sa)
            if (sb.Contains(g)) inter++;
        int union = sa.Count + sb.Count - inter;
        // Example: abcd and abce give {abc, bcd} and {abc, bce}, which share one gram out of three
        // distinct grams, so the score is 0.333.
        return union == 0 ? 0 : (double)inter / union;
    }

    /// <summary>内容的 3-gram 指纹集（归一化后）— 批量比较时用，避免对同一串反复建集合。</summary>
    public static HashSet<string> Grams(string? content)
    {
        string n = Normalize(content);
        return n.Length >= 4 ? Ngrams(n, 3) : new HashSet<string>();
    }

    /// <summary>
    /// 两个指纹集的 Jaccard 相似度。
    /// 与 <see cref="Similarity"/> 逐比特相同，只是集合由调用方预先算好并缓存 —
    /// 召回与冲突体检是 O(n²) 比较，不能每一对都重建 3-gram 集合。
    /// </summary>
    public static double Jaccard(HashSet<string> setA, HashSet<string> setB)
    {
        if (setA.Count == 0 || setB.Count == 0) return 0;
        // Probing from the smaller set keeps the loop as short as possible; the union count does
        // not depend on which side is probed.
        var small = setA.Count <= setB.Count ? setA : setB;
        var large = ReferenceEquals(small, setA) ? setB : setA;
        int inter = 0;
        foreach (var g in small)
            if (large.Contains(g)) inter++;
        int union = setA.Count + setB.Count - inter;
        return union == 0 ? 0 : (double)inter / union;
    }

    private static HashSet<string> Ngrams(string s, int n)
    {
        var set = new HashSet<string>();
        // A string of length L yields at most L−2 grams, and repeated grams collapse in the set.
        for (int i = 0; i + n <= s.Length; i++)
            set.Add(s.Substring(i, n));
        return set;
    }
}
