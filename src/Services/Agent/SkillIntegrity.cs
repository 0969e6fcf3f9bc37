/*
 * Computes a content hash for an installed skill directory and checks it, plus an optional
 * publisher signature, against values declared by the skill. ComputeDirectoryHash feeds each
 * file's relative path, length and bytes into one SHA-256 stream. VerifyInstall compares that hash
 * with the declared one, then looks up the publisher key in a map from LoadTrustedPublishers and
 * calls VerifySignature. WriteInstallMetadata records the outcome in a file that IsExcluded leaves
 * out of later hashes, so writing it does not change the hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 技能内容完整性 + 作者签名（SPEC 03）。
///
/// 信任链分两层：
/// 1. **内容哈希（总是生效）**——安装技能目录的归一化 SHA-256，写进入口技能 frontmatter 的
///    <c>hash</c> 字段。内容被篡改 → 哈希不匹配 → 返回错误。防止技能链传播过程中被替换。
/// 2. **签名（可选）**——作者用私钥对哈希字符串签名，frontmatter 写 <c>signature</c> +
///    <c>publisher</c>。引擎用信任库里该 publisher 的公钥验签。
///
/// 哈希规范化（必须与打包工具逐字节一致）：遍历技能目录里的所有文件（顶层排除目录与
/// 完整性元数据文件除外），按「相对路径 `/` 分隔」做 Ordinal 排序；逐文件喂入
/// `相对路径 UTF-8 + 0x00 + 8 字节小端长度 + 内容`。SHA-256 的输入是定长分隔的字节流，所以
/// 不存在文件名拼接歧义；排序保证 macOS / Windows 打包机器的遍历顺序无关。
/// </summary>
public static class SkillIntegrity
{
    /// <summary>安装后自动生成的完整性元数据文件名（与技能内容平级）</summary>
    public const string MetadataFileName = ".skill-integrity.json";

    /// <summary>信任库文件名（数据目录 skills/ 下）</summary>
    public const string TrustStoreFileName = "trusted-publishers.json";

    /// <summary>计算结果：哈希永远可用；签名状态单独报告。</summary>
    public sealed record Result(string Hash, bool Signed, string? Publisher, string? Error);

    /// <summary>不参与哈希的顶层目录（SPEC 03：技能哈希规范化）。</summary>
    private static readonly string[] ExcludedDirectories = { ".git", "node_modules", ".venv", "venv", "__pycache__" };

    /// <summary>计算目录归一化 SHA-256（小写十六进制，无前缀）。</summary>
    public static string ComputeDirectoryHash(string dir)
    {
        // A missing directory throws rather than yielding a hash, so VerifyInstall throws too.
        if (!Directory.Exists(dir)) throw new DirectoryNotFoundException(dir);

        using var sha = SHA256.Create();
        // Files are gathered recursively, keyed by a '/'-separated relative path, filtered, then
        // sorted with ordinal comparison so the order does not depend on the file system or
        // culture.
        var fileRecords = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Select(file => (Path: file, Relative: RelativePath(dir, file)))
            .Where(item => !IsExcluded(item.Relative))
            .OrderBy(item => item.Relative, StringComparer.Ordinal)
            .ToList();
        foreach (var record in fileRecords)
        {
            var nameBytes = Encoding.UTF8.GetBytes(record.Relative);
            sha.TransformBlock(nameBytes, 0, nameBytes.Length, null, 0);
            // A single zero byte ends the path bytes before the length field.
            sha.TransformBlock(new byte[1], 0, 1, null, 0);
            // The length is an 8-byte long taken from FileInfo before the file is read; a 300-byte
            // file gives 2C 01 00 00 00 00 00 00.
            var len = BitConverter.GetBytes(new FileInfo(record.Path).Length);
            // On big-endian hosts the bytes are reversed so the stream is always little-endian.
            if (!BitConverter.IsLittleEndian) Array.Reverse(len);
            sha.TransformBlock(len, 0, len.Length, null, 0);
            using var fs = File.OpenRead(record.Path);
            var buffer = new byte[81_920];
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0) sha.TransformBlock(buffer, 0, read, null, 0);
        }
        // An empty final block closes the stream so sha.Hash is populated.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(sha.Hash ?? Array.Empty<byte>()).ToLowerInvariant();
    }

    /// <summary>
    /// 安装时校验。返回 <see cref="Result"/>：
    /// <list type="bullet">
    /// <item>hash 不匹配 → Result.Error 说明不匹配</item>
    /// <item>没有 signature → Result.Signed=false，无错误</item>
    /// <item>publisher 缺失、不在信任库或验签失败 → Result.Signed=false 并带错误信息</item>
    /// <item>验签通过 → Result.Signed=true</item>
    /// </list>
    /// </summary>
    public static Result VerifyInstall(string dir, string? declaredHash, string? publisher, string? signature,
        IReadOnlyDictionary<string, string> trustedPublishers)
    {
        // The actual hash is computed first so every Result carries it, including error results.
        var actual = ComputeDirectoryHash(dir);

        // ── 内容哈希 ──
        if (!string.IsNullOrWhiteSpace(declaredHash))
        {
            // For example "sha256:ABCD…" becomes "abcd…"; the comparison is also case-insensitive.
            var declared = NormalizeHash(declaredHash);
            if (!string.Equals(declared, actual, StringComparison.OrdinalIgnoreCase))
                return new Result(actual, Signed: false, publisher, $"内容哈希不匹配：manifest={declared} actual={actual}");
        }

        // ── 签名 ──
        if (string.IsNullOrWhiteSpace(signature)) return new Result(actual, false, publisher, null);
        if (string.IsNullOrWhiteSpace(publisher)) return new Result(actual, false, publisher, "声明了 signature 但没有 publisher");
        // Lookup is case-insensitive when the map comes from LoadTrustedPublishers; a blank key
        // counts as untrusted.
        if (trustedPublishers is null || !trustedPublishers.TryGetValue(publisher, out var publicKeyB64) || string.IsNullOrWhiteSpace(publicKeyB64))
            return new Result(actual, Signed: false, publisher, "publisher 不在信任库中: " + publisher);

        // A null return means the signature verified; any string is the error message.
        var sigOk = VerifySignature(actual, signature, publicKeyB64);
        if (sigOk is not null) return new Result(actual, false, publisher, sigOk);

        return new Result(actual, Signed: true, publisher, null);
    }

    /// <summary>用信任库公钥（SPKI DER）验证 ECDSA 签名。返回 null=成功，否则错误信息。</summary>
    public static string? VerifySignature(string hash, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            // 签名载荷是哈希字符串本身的 UTF-8 字节，不是原始 32 字节。
            using var ecdsa = ECDsa.Create();
            // The key must be SubjectPublicKeyInfo DER; malformed base64 or key data throws and is
            // caught below.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out var _);
            var message = Encoding.UTF8.GetBytes(hash);
            var sig = Convert.FromBase64String(signatureBase64);
            // VerifyData hashes the UTF-8 hex string with SHA-256 again and, by default, expects
            // the fixed-size r||s signature format.
            return ecdsa.VerifyData(message, sig, HashAlgorithmName.SHA256) ? null : "签名无效";
        }
        catch (Exception ex)
        {
            // Any exception becomes an error string, so callers never see a throw from this
            // method.
            return "签名校验失败: " + ex.Message;
        }
    }

    /// <summary>安装成功后把校验元数据写到技能目录，便于事后核查（hash/publisher/signed/时间）。</summary>
    public static void WriteInstallMetadata(string dir, Result result)
    {
        var path = Path.Combine(dir, MetadataFileName);
        // installedAt is the UTC install time in round-trip ISO 8601 form.
        var json = JsonSerializer.Serialize(new { hash = result.Hash, signed = result.Signed, publisher = result.Publisher, installedAt = DateTimeOffset.UtcNow.ToString("o") },
            new JsonSerializerOptions { WriteIndented = true });
        // Written as UTF-8 without a BOM, overwriting any earlier metadata.
        File.WriteAllText(path, json, new UTF8Encoding(false));
    }

    /// <summary>
    /// Reads {"publishers": {name: base64Key}}; a missing file, unparsable JSON or wrong root shape
    /// gives an empty map, and entries with non-string or blank values are skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LoadTrustedPublishers(string? path = null)
    {
        path ??= Path.Combine(DataDirConfig.GetPath("skills"), TrustStoreFileName);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return map; // 空信任库 = 全员未知发布者
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("publishers", out var pubs) && pubs.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in pubs.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                        map[p.Name] = p.Value.GetString()!;
            }
        }
        catch { }
        return map;
    }

    private static string NormalizeHash(string declared)
    {
        var h = declared.Trim();
        // Strips the 7-character "sha256:" prefix, case-insensitively.
        if (h.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) h = h[7..];
        return h.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Backslashes become '/' so hashes match across Windows and Unix packagers.
    /// </summary>
    private static string RelativePath(string root, string fullPath) => Path.GetRelativePath(root, fullPath).Replace('\\', '/');

    private static bool IsExcluded(string relative)
    {
        // 安装产物（完整性元数据）不是作者内容，不参与哈希。
        if (relative.Equals(MetadataFileName, StringComparison.OrdinalIgnoreCase)) return true;
        // Only the first path segment is checked, so "node_modules/a.js" is excluded but
        // "src/node_modules/a.js" is hashed.
        var first = relative.Split('/')[0];
        return ExcludedDirectories.Any(d => first.Equals(d, StringComparison.OrdinalIgnoreCase));
    }
}
