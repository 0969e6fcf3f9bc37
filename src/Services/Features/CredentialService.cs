/*
 * Keeps a credential vault in one JSON file. Names, accounts and other fields are stored as plain
 * text. Each password is sealed with a fresh AES-GCM key, and that key is wrapped by the vault's
 * RSA public key. SetMasterPassword creates or rewraps the RSA private key under a PBKDF2 key
 * derived from the master password; Unlock reverses that wrap and keeps the private key in the
 * instance, and Lock zeroes it. Add and Update need an unlocked instance or the agent-write flag,
 * because encryption only needs the public key, while GetAll decrypts passwords only while the
 * private key is held. Every write reloads, changes and saves the file under one static lock, so
 * instances share the file but not their unlocked state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 凭证金库：账号/密码条目存于数据目录 credential_vault.json。
    /// 名称、账号、分类等明文可读；密码用金库公钥加密（每条一个随机 AES 密钥，由 RSA-OAEP 包裹），
    /// 私钥由主密码经 PBKDF2 派生的密钥以 AES-GCM 加密保存。
    /// 因此解锁（输入主密码）后才能读出密码；Agent 代存时（UnlockForAgent）只能写入，读不到密码。
    /// </summary>
    public class CredentialService
    {
        /// <summary>
        /// Checked only in SetMasterPassword; Unlock accepts any non-empty password and lets
        /// decryption decide.
        /// </summary>
        private const int MinMasterPasswordLength = 6;
        /// <summary>
        /// Round count for DeriveKey; it is not stored in the file, so setting and unlocking must
        /// use the same value or the wrapped private key cannot be opened.
        /// </summary>
        private const int Pbkdf2Iterations = 200_000;

        /// <summary>
        /// Static, so all instances in the process serialize their load-modify-save cycles on the
        /// same file; Load takes it again, which is allowed because C# monitors are reentrant.
        /// </summary>
        private static readonly object _fileLock = new();
        private static string VaultPath => DataDirConfig.GetPath("credential_vault.json");

        /// <summary>
        /// PKCS#1 private key bytes, held only while unlocked; null means locked.
        /// </summary>
        private byte[]? _privateKey;
        /// <summary>
        /// Set by UnlockForAgent; lets Add and Update encrypt with the public key without holding
        /// the private key. Cleared by Lock.
        /// </summary>
        private bool _agentWrite;

        /// <summary>本实例是否已用主密码解锁（可读出密码）</summary>
        public bool IsUnlocked => _privateKey != null;

        /// <summary>
        /// A missing or unparsable file loads as an empty vault, so it also counts as having no
        /// master password.
        /// </summary>
        public bool HasMasterPassword() => Load().Keys != null;

        /// <summary>
        /// 设置主密码：首次设置时建立金库密钥；已解锁时改为新主密码。设置后处于解锁状态。
        /// </summary>
        public void SetMasterPassword(string password)
        {
            // Example: a five-character password fails here, before the file is read.
            if (string.IsNullOrEmpty(password) || password.Length < MinMasterPasswordLength)
                throw new ArgumentException($"主密码至少 {MinMasterPasswordLength} 位", nameof(password));

            lock (_fileLock)
            {
                var vault = Load();
                byte[] privateKey;
                string publicKey;
                // First setup: a new 2048-bit RSA pair becomes the vault key for all later
                // entries.
                if (vault.Keys == null)
                {
                    using var rsa = RSA.Create(2048);
                    privateKey = rsa.ExportRSAPrivateKey();
                    publicKey = Convert.ToBase64String(rsa.ExportRSAPublicKey());
                }
                else if (_privateKey != null)
                {
                    // Changing the password keeps the same key pair, so existing password ciphers
                    // stay readable; only the wrapping of the private key changes.
                    privateKey = _privateKey;
                    publicKey = vault.Keys.PublicKey;
                }
                else
                {
                    // The vault exists but this instance has no private key to rewrap, so the old
                    // password must unlock it first.
                    throw new InvalidOperationException("凭证库已锁定，请先用原主密码解锁");
                }

                // A fresh salt on every set means the new wrap shares nothing with the previous
                // one.
                var salt = RandomNumberGenerator.GetBytes(16);
                vault.Keys = new VaultKeys
                {
                    Salt = Convert.ToBase64String(salt),
                    PublicKey = publicKey,
                    WrappedPrivateKey = Convert.ToBase64String(Seal(DeriveKey(password, salt), privateKey))
                };
                // Saved before _privateKey is assigned, so a failing write leaves the instance's
                // lock state unchanged.
                Save(vault);
                _privateKey = privateKey;
            }
        }

        /// <summary>用主密码解锁；密码错误或尚未设置主密码时返回 false</summary>
        public bool Unlock(string password)
        {
            var keys = Load().Keys;
            if (keys == null || string.IsNullOrEmpty(password)) return false;
            try
            {
                // A wrong password gives a different key, the GCM tag check in Open throws
                // CryptographicException, and the method returns false.
                var kek = DeriveKey(password, Convert.FromBase64String(keys.Salt));
                // On failure this assignment never runs, so an instance that was already unlocked
                // stays unlocked.
                _privateKey = Open(kek, Convert.FromBase64String(keys.WrappedPrivateKey));
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        public void Lock()
        {
            if (_privateKey != null) CryptographicOperations.ZeroMemory(_privateKey);
            _privateKey = null;
            // Locking also revokes agent write access.
            _agentWrite = false;
        }

        /// <summary>允许 Agent 代存凭证（密码由用户在窗口中输入）：只开放写入，不解密已有密码</summary>
        public void UnlockForAgent() => _agentWrite = true;

        /// <summary>
        /// 全部条目（可按关键字过滤名称/账号/网址/分类/备注）。未解锁时 Password 为空串。
        /// </summary>
        public List<CredentialEntry> GetAll(string? search = null)
        {
            // Reads the file again on every call; nothing is cached in memory.
            var vault = Load();
            IEnumerable<StoredCredential> items = vault.Items;
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The trimmed text is matched case-insensitively as a substring of name, account,
                // URL, category or notes; null fields never match.
                var q = search.Trim();
                items = items.Where(c => new[] { c.Name, c.Account, c.Url, c.Category, c.Notes }
                    .Any(f => f?.Contains(q, StringComparison.OrdinalIgnoreCase) == true));
            }
            // Sorted by category, with null treated as empty so uncategorized entries come first,
            // then by name.
            return items.OrderBy(c => c.Category ?? "").ThenBy(c => c.Name).Select(c => new CredentialEntry
            {
                Id = c.Id,
                Name = c.Name,
                Url = c.Url,
                Account = c.Account,
                Password = _privateKey != null ? DecryptPassword(c.PasswordCipher) : "",
                Category = c.Category,
                Notes = c.Notes,
                CreatedAt = c.CreatedAt,
                UpdatedAt = c.UpdatedAt,
                SourceFile = c.SourceFile
            }).ToList();
        }

        /// <summary>新增条目，返回分配的 Id</summary>
        public long Add(CredentialEntry entry)
        {
            // Requires a master password plus either an unlocked instance or agent write; checked
            // before the file lock is taken.
            EnsureWritable();
            lock (_fileLock)
            {
                var vault = Load();
                // The new Id is the current maximum plus one; e.g. ids 1, 2, 5 give 6, and an
                // empty vault starts at 1. After the highest id is deleted, it can be handed out
                // again.
                var stored = new StoredCredential
                {
                    Id = vault.Items.Count == 0 ? 1 : vault.Items.Max(c => c.Id) + 1,
                    CreatedAt = DateTime.Now
                };
                // Keys is non-null because EnsureWritable required a key block; the password is
                // encrypted with the public key only.
                Fill(stored, entry, vault.Keys!);
                vault.Items.Add(stored);
                Save(vault);
                // The caller's entry object also receives the new id.
                entry.Id = stored.Id;
                return stored.Id;
            }
        }

        /// <summary>按 Id 更新条目；不存在时返回 false</summary>
        public bool Update(long id, CredentialEntry entry)
        {
            EnsureWritable();
            lock (_fileLock)
            {
                var vault = Load();
                var stored = vault.Items.FirstOrDefault(c => c.Id == id);
                if (stored == null) return false;
                // Every field is rewritten from the entry, so a null or empty entry password
                // replaces the stored one with an encrypted empty string. CreatedAt is kept.
                Fill(stored, entry, vault.Keys!);
                Save(vault);
                return true;
            }
        }

        /// <summary>按 Id 删除；不存在时返回 false</summary>
        public bool Delete(long id)
        {
            lock (_fileLock)
            {
                var vault = Load();
                // RemoveAll returns how many were removed; zero means no such id, and the file is
                // not rewritten.
                if (vault.Items.RemoveAll(c => c.Id == id) == 0) return false;
                Save(vault);
                return true;
            }
        }

        // ═══════════ 内部 ═══════════

        private void EnsureWritable()
        {
            if (!HasMasterPassword())
                throw new InvalidOperationException("尚未设置主密码");
            if (!IsUnlocked && !_agentWrite)
                throw new InvalidOperationException("凭证库已锁定");
        }

        /// <summary>
        /// Id and CreatedAt are left untouched; UpdatedAt is set to local time.
        /// </summary>
        private static void Fill(StoredCredential stored, CredentialEntry entry, VaultKeys keys)
        {
            stored.Name = entry.Name;
            stored.Url = entry.Url;
            stored.Account = entry.Account;
            stored.PasswordCipher = EncryptPassword(entry.Password ?? "", keys.PublicKey);
            stored.Category = entry.Category;
            stored.Notes = entry.Notes;
            stored.SourceFile = entry.SourceFile;
            stored.UpdatedAt = DateTime.Now;
        }

        /// <summary>
        /// Hybrid scheme: a random 32-byte AES key seals the UTF-8 password, and RSA-OAEP-SHA256
        /// wraps that key. The stored form is base64(wrapped key) + ':' +
        /// base64(nonce+tag+ciphertext). Base64 never contains ':', so DecryptPassword can split on
        /// it.
        /// </summary>
        private static string EncryptPassword(string password, string publicKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(Convert.FromBase64String(publicKey), out _);
            var key = RandomNumberGenerator.GetBytes(32);
            var wrappedKey = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
            var sealedText = Seal(key, Encoding.UTF8.GetBytes(password));
            return Convert.ToBase64String(wrappedKey) + ":" + Convert.ToBase64String(sealedText);
        }

        private string DecryptPassword(string cipher)
        {
            try
            {
                var parts = cipher.Split(':');
                using var rsa = RSA.Create();
                rsa.ImportRSAPrivateKey(_privateKey, out _);
                var key = rsa.Decrypt(Convert.FromBase64String(parts[0]), RSAEncryptionPadding.OaepSHA256);
                return Encoding.UTF8.GetString(Open(key, Convert.FromBase64String(parts[1])));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or IndexOutOfRangeException)
            {
                // A malformed or undecryptable cipher gives an empty password instead of failing
                // the whole listing.
                return "";
            }
        }

        /// <summary>
        /// Produces a 32-byte key, so Seal and Open run AES-256-GCM.
        /// </summary>
        private static byte[] DeriveKey(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);

        /// <summary>AES-GCM：nonce(12) + tag(16) + 密文</summary>
        private static byte[] Seal(byte[] key, byte[] plain)
        {
            // A new random 12-byte nonce on every call allows one key to seal several values; Open
            // depends on the fixed nonce, tag, ciphertext layout.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(nonce, plain, cipher, tag);
            return nonce.Concat(tag).Concat(cipher).ToArray();
        }

        private static byte[] Open(byte[] key, byte[] data)
        {
            // 28 is the 12-byte nonce plus the 16-byte tag; e.g. a 40-byte input holds 12 bytes of
            // plaintext.
            if (data.Length < 28) throw new CryptographicException("密文过短");
            var plain = new byte[data.Length - 28];
            using var aes = new AesGcm(key, 16);
            // Decrypt throws CryptographicException when the tag does not verify; Unlock and
            // DecryptPassword rely on that.
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return plain;
        }

        private static VaultFile Load()
        {
            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(VaultPath))
                        return JsonSerializer.Deserialize<VaultFile>(File.ReadAllText(VaultPath)) ?? new VaultFile();
                }
                catch (JsonException) { }
                return new VaultFile();
            }
        }

        /// <summary>
        /// Called only while _fileLock is held.
        /// </summary>
        private static void Save(VaultFile vault)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(VaultPath)!);
            // Writes a sibling temp file, then moves it over the vault with overwrite, so the
            // vault is replaced in one step and never left half-written.
            var tmp = VaultPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(vault, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, VaultPath, true);
        }

        /// <summary>
        /// JSON shape of the vault file; Keys stays null until a master password is set.
        /// </summary>
        private class VaultFile
        {
            public VaultKeys? Keys { get; set; }
            public List<StoredCredential> Items { get; set; } = new();
        }

        /// <summary>
        /// All three values are base64: the salt, the PKCS#1 public key, and the private key sealed
        /// under the PBKDF2 key.
        /// </summary>
        private class VaultKeys
        {
            public string Salt { get; set; } = "";
            public string PublicKey { get; set; } = "";
            public string WrappedPrivateKey { get; set; } = "";
        }

        private class StoredCredential
        {
            public long Id { get; set; }
            public string Name { get; set; } = "";
            public string? Url { get; set; }
            public string Account { get; set; } = "";
            public string PasswordCipher { get; set; } = "";
            public string? Category { get; set; }
            public string? Notes { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime UpdatedAt { get; set; }
            public string? SourceFile { get; set; }
        }
    }
}
