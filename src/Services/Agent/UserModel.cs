/*
 * Keeps long-lived user-profile facts as kind=3 rows in the shared memories table. Update upserts
 * one row per dimension key and logs each create or update through MemoryLedger.
 * DistillFromPreferences sends high-importance preferences through Update and then calls
 * EnforceBound, which archives the least important, oldest active row when total content length
 * exceeds CharLimit. Entries and BuildBlock read the active rows back as a bulleted text block.
 * Each method opens its own connection through MemoryDb.Open, so no connection state is shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 长期用户建模。
    /// 底层：kind=3。
    /// CharLimit=1375；AP_LAB=1 时为 50000。
    /// </summary>
    public class UserModel
    {
        /// <summary>字符预算</summary>
        public int CharLimit { get; } =
            Environment.GetEnvironmentVariable("AP_LAB") == "1" ? 50000 : 1375;

        /// <summary>
        /// Update picks the first entry whose label appears in the dimension text, so array order
        /// settles overlaps: a dimension containing both 语言 and 格式 maps to user-language.
        /// </summary>
        private static readonly (string Dim, string Key)[] Dimensions =
        {
            ("语言", "user-language"), ("引用", "user-citation"), ("格式", "user-format"),
            ("身份", "user-identity"), ("工具", "user-tool"), ("习惯", "user-habit"),
            ("期望", "user-expectation"),
        };

        public void Update(string dimension, string content, int importance = 7)
        {
            // Blank or whitespace-only content is ignored and nothing is written or logged;
            // importance is stored as passed, with no range check.
            if (string.IsNullOrWhiteSpace(content)) return;

            // Normalize dimension to key
            var key = System.Linq.Enumerable.FirstOrDefault(Dimensions,
                d => dimension.Contains(d.Dim, StringComparison.OrdinalIgnoreCase)).Key;
            // When no label matches, the key comes from the normalized dimension, cut to at most
            // 24 characters. A 30-character normalized value keeps its first 24. An empty
            // normalized value falls back to user-misc.
            if (key == null)
            {
                var normalized = MemoryHash.Normalize(dimension);
                key = "user-" + (!string.IsNullOrEmpty(normalized)
                    ? normalized[..System.Math.Min(normalized.Length, 24)]
                    : "misc");
            }

            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();

            // Check if entry with this key exists
            cmd.CommandText = "SELECT id, content_hash FROM memories WHERE kind=3 AND key=@key LIMIT 1";
            // The same command object is reused for every statement below, which is why its
            // parameters are cleared before each new query.
            cmd.Parameters.AddWithValue("@key", key);
            long existingId = 0;
            string oldHash = "";
            // The reader is disposed before the next statement runs on this command. A NULL
            // content_hash is read as an empty string.
            using (var reader = cmd.ExecuteReader())
                if (reader.Read()) { existingId = reader.GetInt64(0); oldHash = reader.IsDBNull(1) ? "" : reader.GetString(1); }

            var now = DateTime.UtcNow.ToString("o");
            var hash = MemoryHash.ContentHash(content);
            // An existing row is overwritten in place and also un-archived, so a row that
            // EnforceBound archived becomes active again when its key is updated.
            if (existingId != 0)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = @"UPDATE memories SET content=@c, importance=@imp, updated_at=@ua,
                        content_hash=@hash, is_archived=0 WHERE id=@id";
                cmd.Parameters.AddWithValue("@c", content);
                cmd.Parameters.AddWithValue("@imp", importance);
                cmd.Parameters.AddWithValue("@ua", now);
                cmd.Parameters.AddWithValue("@hash", hash);
                cmd.Parameters.AddWithValue("@id", existingId);
                cmd.ExecuteNonQuery();
                // The ledger entry carries the old and new content hashes plus the raw dimension
                // and the resolved key.
                MemoryLedger.Append(cmd, existingId, "updated", "agent", "agent", oldHash, hash,
                    MemoryLedger.Json(("dimension", dimension), ("key", key)), "", "");
            }
            else
            {
                cmd.Parameters.Clear();
                // New rows are always global, of type profile, with source agent, and have
                // created_at equal to updated_at.
                cmd.CommandText = @"INSERT INTO memories
                    (kind, scope, session_id, project, type, key, content, source,
                     importance, created_at, updated_at, content_hash)
                    VALUES (3, 'global', '', '', 'profile', @key, @c, 'agent', @imp, @now, @now, @hash)";
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@c", content);
                cmd.Parameters.AddWithValue("@imp", importance);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.Parameters.AddWithValue("@hash", hash);
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                // last_insert_rowid is read on the same connection right after the insert, so it
                // returns this row's id for the ledger.
                cmd.CommandText = "SELECT last_insert_rowid();";
                var rid = Convert.ToInt64(cmd.ExecuteScalar());
                MemoryLedger.Append(cmd, rid, "created", "agent", "agent", "", hash,
                    MemoryLedger.Json(("dimension", dimension), ("key", key)), "", "");
            }
        }

        public List<MemoryEntry> Entries(int limit = 20)
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // Active rows come back by importance descending, then by newest update. Timestamps
            // are written in round-trip "o" format, so they sort chronologically as text.
            cmd.CommandText = @"SELECT id,kind,scope,session_id,project,type,key,content,tags,source,importance,access_count,last_access_at,created_at,updated_at,is_archived,is_pinned,content_hash,superseded_by,superseded_at FROM memories
                WHERE kind=3 AND is_archived=0 ORDER BY importance DESC, updated_at DESC LIMIT @lim";
            cmd.Parameters.AddWithValue("@lim", limit);
            var result = new List<MemoryEntry>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(MemoryMapper.Read(reader));
            return result;
        }

        /// <summary>从 UserPreferenceMemory 蒸馏到用户模型。</summary>
        public void DistillFromPreferences(IEnumerable<MemoryEntry> preferences)
        {
            // This takes the first five qualifying preferences in enumeration order, not the five
            // most important.
            foreach (var p in System.Linq.Enumerable.Take(
                System.Linq.Enumerable.Where(preferences, p => p.Importance >= 7), 5))
            {
                // Keywords are tested in order: citation, then language, then format, with habit
                // as the fallback. Content mentioning both APA and 中文 is filed under 引用.
                // Preferences in the same category share one key, so the last one processed wins.
                var dim = p.Content.Contains("引用") || p.Content.Contains("GB/T") || p.Content.Contains("APA")
                    ? "引用" : p.Content.Contains("语言") || p.Content.Contains("英文") || p.Content.Contains("中文")
                    ? "语言" : p.Content.Contains("格式") || p.Content.Contains("排版")
                    ? "格式" : "习惯";
                Update(dim, p.Content, p.Importance);
            }
            // The bound is checked once, after all updates are done.
            EnforceBound();
        }

        private void EnforceBound()
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(SUM(LENGTH(content)),0) FROM memories WHERE kind=3 AND is_archived=0";
            // The total content length of the active rows is compared to CharLimit; at or below
            // the limit nothing happens.
            if (Convert.ToInt64(cmd.ExecuteScalar()) <= CharLimit) return;
            // Only one row, the lowest-importance and oldest, is archived per call, and the total
            // is not rechecked afterwards.
            cmd.CommandText = @"SELECT id, content_hash FROM memories
                WHERE kind=3 AND is_archived=0
                ORDER BY importance ASC, updated_at ASC LIMIT 1";
            long vic = 0; string vicHash = "";
            using (var vr = cmd.ExecuteReader())
                if (vr.Read()) { vic = vr.GetInt64(0); vicHash = vr.IsDBNull(1) ? "" : vr.GetString(1); }
            if (vic == 0) return;
            cmd.Parameters.Clear();
            cmd.CommandText = "UPDATE memories SET is_archived=1 WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", vic);
            cmd.ExecuteNonQuery();
            // The old and new hashes are the same because archiving leaves the content unchanged.
            MemoryLedger.Append(cmd, vic, "archived", "system", "profile-bound", vicHash, vicHash,
                MemoryLedger.Json(("reason", "capacity")), "", "");
        }

        /// <summary>构建用户模型块文本。</summary>
        public string BuildBlock()
        {
            var entries = Entries(20);
            // An empty string is returned when there are no active entries, rather than an empty
            // block.
            if (entries.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var e in entries)
                sb.AppendLine($"- {e.Content}");
            // TrimEnd removes the newline after the last bullet.
            return sb.ToString().TrimEnd();
        }
    }
}
