/*
 * Stores text on disk under the lowercase hex SHA-256 of its UTF-8 bytes and hands that hash back
 * as the reference, which TryRead and Delete turn into the same path through BuildPath. Files sit
 * in subfolders named by the hash's first two characters. New blobs are written to a temporary
 * file and then moved into place. CleanupOrphans deletes stored files that are over an hour old
 * and that the caller's predicate says are unreferenced. Failures never throw: TryWrite reports
 * them through its out error, TryRead returns null, CleanupOrphans returns its count so far, and
 * Delete does nothing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AcademicPaperAssistant.Services.Agent
{
    public static class BlobStore
    {
        public const int MaxInlineChars = 8 * 1024;
        /// <summary>
        /// The limit counts UTF-16 chars, not bytes: 2,097,152 chars, and the UTF-8 file can be
        /// larger.
        /// </summary>
        public const int MaxBlobChars = 2 * 1024 * 1024;

        private static string BaseDir => Services.Infrastructure.DataDirConfig.GetPath("blobs");

        public static string? TryWrite(string content, out string error)
        {
            error = null;
            try
            {
                // Null or empty content gets an error message and no file.
                if (string.IsNullOrEmpty(content)) { error = "内容为空"; return null; }
                if (content.Length > MaxBlobChars)
                {
                    error = $"内容过大（{content.Length} 字符），拒绝外置";
                    return null;
                }
                var bytes = Encoding.UTF8.GetBytes(content);
                var hashBytes = SHA256.HashData(bytes);
                // Identical content always yields the same 64-char name, so storing it twice
                // reuses one file.
                var hash = Convert.ToHexString(hashBytes).ToLowerInvariant();
                var path = BuildPath(hash);
                // An existing file already holds this exact content, so it is not rewritten.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // The final path only ever appears through the move, so a reader never sees a
                    // half-written file there.
                    var tmp = path + ".tmp";
                    File.WriteAllBytes(tmp, bytes);
                    File.Move(tmp, path, overwrite: true);
                }
                return hash;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        public static string? TryRead(string blobRef)
        {
            if (string.IsNullOrWhiteSpace(blobRef)) return null;
            try
            {
                // The reference is used unchanged as the file name, and any failure reads the same
                // as a missing blob.
                var path = BuildPath(blobRef);
                if (!File.Exists(path)) return null;
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception) { return null; }
        }

        public static void Delete(string blobRef)
        {
            if (string.IsNullOrWhiteSpace(blobRef)) return;
            try
            {
                var path = BuildPath(blobRef);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        public static int CleanupOrphans(Func<string, bool> isReferenced)
        {
            var deleted = 0;
            try
            {
                if (!Directory.Exists(BaseDir)) return 0;
                // Files written within the last hour are kept even if unreferenced, so a new blob
                // is not removed before a reference to it can be recorded.
                var cutoff = DateTime.Now.AddHours(-1);
                foreach (var file in Directory.GetFiles(BaseDir, "*.txt", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) > cutoff) continue;
                        // Stripping ".txt" gives back the hash that TryWrite returned.
                        var hash = Path.GetFileNameWithoutExtension(file);
                        if (isReferenced(hash)) continue;
                        File.Delete(file);
                        deleted++;
                    }
                    catch { }
                }
            }
            catch (Exception) { }
            return deleted;
        }

        private static string BuildPath(string hash)
        {
            // For example, "ab12…" maps to BaseDir/ab/ab12….txt, and references shorter than two
            // chars fall under "00".
            var prefix = hash.Length >= 2 ? hash[..2] : "00";
            return Path.Combine(BaseDir, prefix, hash + ".txt");
        }
    }
}
